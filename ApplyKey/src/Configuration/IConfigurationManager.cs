/*
 * Contract for loading a file, getting and setting values by name, and writing the file back.
 */
namespace ApplyKey.Configuration
{
    interface IConfigurationManager
    {
        string this[string parameterName] { get; set; }
        bool Load(string pathToFile);
        bool Write(string pathToFile);
    }
}
