/*
 * Declares a parameterless Execute contract for implementing types to provide.
 */
namespace IExecutantLib
{
    public interface IExecutor
    {
        void Execute();
    }
}
