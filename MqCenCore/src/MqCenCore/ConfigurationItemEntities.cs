using CyneZo;

namespace MqCenCore
{
    public partial class ConfigurationItem
    {
        /// <summary>
        /// The choices of an import rule's EntitiesToSynchronize field: what the rule imports.
        /// </summary>
        public static class DtsEntities
        {
            public static readonly ChoiceValue Computer = new ChoiceValue { ID = 1, Name = "Computers" };
            public static readonly ChoiceValue User = new ChoiceValue { ID = 2, Name = "Users" };
            public static readonly ChoiceValue EntraDevice = new ChoiceValue { ID = 3, Name = "Entra Devices" };
        }
    }
}
