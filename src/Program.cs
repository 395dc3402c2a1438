using CloudantService.Application.Controller;

namespace CloudantService
{
    public class Program
    {
        /// <summary>
        /// Runs the polling service; with the argument "remove" it deletes every uplink instead.
        /// </summary>
        public static void Main(string[] args)
        {
            DynamoController dynamoController = new DynamoController();

            if (args.Length > 0 && args[0] == "remove")
            {
                dynamoController.RemoveService();
            }
            else
            {
                dynamoController.ExecuteService();
            }
        }
    }
}
