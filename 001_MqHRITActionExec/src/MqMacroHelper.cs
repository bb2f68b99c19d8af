namespace MqHRITActionExec
{
    /// <summary>
    /// Resolves the macros of HR-to-IT actions; 008's UserImportRule makes one while it reads the
    /// user-matching macros.
    /// </summary>
    public class MqMacroHelper
    {
        public MqMacroHelper()
        {
        }
    }
}
