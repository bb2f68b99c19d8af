using System;

using CyneZo;

namespace MqCenCore
{
    /// <summary>
    /// Configuration data the program sets up for itself.
    /// </summary>
    public class ConfigurationSetupData
    {
        private readonly VNProject _project;

        public ConfigurationSetupData(VNProject project)
        {
            _project = project;
        }

        /// <summary>
        /// Makes sure the import rules' source list (the SourceType choices of the configuration
        /// items) names every source, Google's among them, so that such a rule can be set up.
        /// </summary>
        public void Setup_Google_Integration()
        {
            Field sourceType = _project.Session.Projects.Get(VNProject.ProjTemplate.ConfigurationItem).Fields.GetField(ConfigurationItem.DtsFields.SourceType);
            foreach (ImportRule.SourceSystemType source in Enum.GetValues(typeof(ImportRule.SourceSystemType)))
            {
                if (!sourceType.ChoiceValues.ValueExists((int)source))
                    sourceType.ChoiceValues.AddChoiceToDB(new ChoiceValue { ID = (int)source, Name = source.ToString() });
            }
        }
    }
}
