/*
 * Holds a stored version string and a list of cleanup paths, and sets where they are persisted: a
 * JSON file in a fixed folder under the user's local application data. Reading and writing are
 * left to the base persistence class. This subclass only supplies the path and a default of
 * version 0.0.0 with no items.
 */
using AssemblySuite.Elevator.Common;
using System;
using System.Collections.Generic;

namespace AssemblySuite.Elevator.Utilities
{
    public class StartAssemblySuiteSettingsPersistence : SettingsPersistenceBase<StartAssemblySuiteSettings>
    {
        public const string SettingsFileName = "startAssemblySuiteSettings.json";

        public StartAssemblySuiteSettingsPersistence() : base(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RALVOVIA", "AssemblySuite", SettingsFileName))
        {
        }

        protected override StartAssemblySuiteSettings Default()
        {
            return new StartAssemblySuiteSettings("0.0.0", new List<string>());
        }
    }

    public class StartAssemblySuiteSettings
    {
        public StartAssemblySuiteSettings(string version, List<string> cleanUpItems)
        {
            Version = version;
            // The given list is stored as is, not copied, so AddCleanUpItem needs it to be
            // non-null.
            CleanUpItems = cleanUpItems;
        }

        public string Version { get; private set; }
        public List<string> CleanUpItems { get; private set; }

        public void SetVersion(string version)
        {
            Version = version;
        }

        public void AddCleanUpItem(string fileOrDirectory)
        {
            CleanUpItems.Add(fileOrDirectory);
        }

        public void SetCleanUpItems(IEnumerable<string> cleanUpItems)
        {
            // Copies the items into a new list, so later changes to the source collection do not
            // affect these settings.
            CleanUpItems = new List<string>(cleanUpItems);
        }
    }
}
