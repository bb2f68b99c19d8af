using MqUtilsNET;

namespace MqCenCore
{
    public partial class MqCensusSessionCore
    {
        /// <summary>
        /// The project of this name (any case) or, for a number, of this ID; null when none.
        /// </summary>
        public VNProject OpenProject(string project)
        {
            return MqCenUtils.IsNumeric(project) ? Projects.Get(MqCenUtils.IfNullL(project)) : Projects.Get(project);
        }

        /// <summary>
        /// Projects are read once per session, so reload changes nothing.
        /// </summary>
        public VNProject OpenProject(string project, bool reload)
        {
            return OpenProject(project);
        }

        public VNProject OpenProject(int projectID, bool reload)
        {
            return Projects.Get(projectID);
        }

        public VNProject OpenProject(VNProject.ProjTemplate template)
        {
            return Projects.Get(template);
        }
    }
}
