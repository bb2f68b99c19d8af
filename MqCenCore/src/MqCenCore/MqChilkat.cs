namespace MqCenCore
{
    /// <summary>
    /// The licence of the mail components.
    /// </summary>
    public static class MqChilkat
    {
        public const string UNLOCK_CODE = "CHILKAT_UNLOCK_CODE_PLACEHOLDER";
    }
}
