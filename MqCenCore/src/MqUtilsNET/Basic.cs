namespace MqUtilsNET
{
    public static class Basic
    {
        /// <summary>
        /// The built-in asset types: IDs of the assets' AssetType choices.
        /// </summary>
        public enum AssetTypes
        {
            Computer = 1,
            Laptop = 2
        }
    }
}
