namespace MqCenCore
{
    public class VNUser
    {
        /// <summary>
        /// The values of a user's Status and of a job's Employment_Status.
        /// </summary>
        public enum UserStatus
        {
            Active = 1,
            Terminating = 2,
            Terminated = 3
        }
    }
}
