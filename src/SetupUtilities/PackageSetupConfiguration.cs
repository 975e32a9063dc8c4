/*
 * Holds the list of preinstall steps for a package. Two configurations are equal only when both
 * lists are non-null and match element by element using ActionStep equality, so configurations
 * with null lists are never equal, not even to themselves.
 */
using System.Collections.Generic;
using System.Linq;

namespace SetupUtilities
{
    public class PackageSetupConfiguration
    {
        public List<ActionStep> Preinstaller { get; set; }

        public override bool Equals(object obj)
        {
            var configuration = obj as PackageSetupConfiguration;

            return configuration != null && 
                   Preinstaller != null && 
                   configuration.Preinstaller != null &&
                   Preinstaller.SequenceEqual(configuration.Preinstaller);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
