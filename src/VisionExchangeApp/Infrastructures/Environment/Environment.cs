/*
 * Exposes the operating-system user name of the current process through IEnvironment.
 */
namespace VisionExchangeApp.Infrastructures.Environment
{
    using VisionExchangeApp.Models.Infrastructures.Environment;

    public class Environment : IEnvironment
    {
        public string UserName => System.Environment.UserName;
    }
}
