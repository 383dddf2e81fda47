/*
 * Loads one JSON file into memory, gets and sets string values by top-level property name, and
 * writes the document back. Load must come before the indexer and Write. Write then drops the
 * document, so every edit cycle starts with a fresh Load.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace ApplyKey.Configuration
{
    public class ConfigurationManager : IConfigurationManager
    {
        private JObject _jObject;

        public string this[string parameterName]
        {
            get => _jObject[parameterName].ToString();
            // Adds the property if it is absent, otherwise replaces its value; the value is always
            // a JSON string.
            set => _jObject[parameterName] = value;
        }

        public bool Load(string pathToJsonFile)
        {
            try
            {
                var jsonData = File.ReadAllText(pathToJsonFile);
                
                _jObject = JObject.Parse(jsonData);
                
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool Write(string pathToJsonFile)
        {
            try
            {
                var jsonData = _jObject.ToString();

                File.WriteAllText(pathToJsonFile, jsonData);
                
                _jObject = null;

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
