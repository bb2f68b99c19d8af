namespace MqCenCore
{
    public partial class VNProject
    {
        /// <summary>
        /// Ends the use of the opened project: the session forgets it, and the next open reads its
        /// definition again.
        /// </summary>
        public void Close()
        {
            Session.Projects.Remove(ID);
        }
    }
}
