/// <summary>
/// How a client caches its data; the default is written by leaving the element out.
/// </summary>
internal enum CacheMode
{
    None,
    Memory,
    Disk
}
