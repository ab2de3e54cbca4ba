namespace LormeLix
{
    public enum EnvironmentType
    {
        Production,
        Staging
    }
}
