namespace Utilities
{
    public interface ICommandLineArgsManager
    {
        /// <summary>
        /// Sets the public properties of toObject from switches such as "/Name value"; a bool
        /// switch without a value is set to true.
        /// </summary>
        void Map(string[] args, object toObject);
    }
}
