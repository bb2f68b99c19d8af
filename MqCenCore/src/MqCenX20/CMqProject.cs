namespace MqCenX20
{
    /// <summary>
    /// A project as the host application hands it on: its ID and name.
    /// </summary>
    public class CMqProject
    {
        public CMqProject(int id, string name)
        {
            ID = id;
            Name = name;
        }

        public int ID { get; }
        public string Name { get; }
    }
}
