/// <summary>
/// Returns the same fixed string on every call and holds no state.
/// </summary>
internal class DefaultValueProvider
{
    public string GetDefaultValue()
    {
        return "khjhkjhklhjgfgf";
    }
}
