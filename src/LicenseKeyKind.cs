/// <summary>
/// Demo is the default kind: a demo licence carries no key of its own.
/// </summary>
internal enum LicenseKeyKind
{
    Demo,
    Full,
    Composite
}
