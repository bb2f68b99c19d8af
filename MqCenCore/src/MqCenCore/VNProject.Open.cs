namespace MqCenCore
{
    public partial class VNProject
    {
        /// <summary>
        /// Opens the project for use: reads its field definitions if they are not read yet.
        /// </summary>
        public bool Open()
        {
            return Fields != null;
        }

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
