/*
 * Exposes the user name reported by the environment.
 */
namespace VisionExchangeApp.Models.Infrastructures.Environment
{
    public interface IEnvironment
    {
        string UserName { get; }
    }
}
