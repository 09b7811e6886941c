namespace LorlaVo.Utilities
{
    /// <summary>
    /// Shared constants; BaseAPIClient names this class and its QuavoVelConstants group.
    /// </summary>
    public static class Constants
    {
        public static class QuavoVelConstants
        {
        }
    }
}
