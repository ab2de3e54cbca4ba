namespace LormeLix
{
    public enum NetworkTestSearchResult
    {
        Success,
        Fail,
        Timeout
    }
}
