namespace LorlaVo.Haptics
{
    /// <summary>
    /// Notification feedback types for feedback
    /// </summary>
    public enum HapticNotificationType
    {
        /// <summary>
        /// Maps to the platform's success, warning and error notification feedback.
        /// </summary>
        Success,
        Warning,
        Error
    }
}
