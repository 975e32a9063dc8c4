/*
 * Names a setup command and its parameters. Two commands are equal when their names match
 * ordinally and their parameter lists are either both null or both non-null with the same elements
 * in the same order.
 */
using System.Collections.Generic;
using System.Linq;

namespace SetupUtilities
{
    public class ActionCommand
    {
        public string Name { get; set; }
        
        public List<string> Params { get; set; }

        public override bool Equals(object obj)
        {
            var actionCommand = obj as ActionCommand;

            if (actionCommand == null)
            {
                return false;
            }

            // Because && binds tighter than ||, a null list equals only another null list. For
            // example, null and an empty list are unequal.
            var paramsAreEqual = Params != null && 
                                 actionCommand.Params != null &&
                                 Params.SequenceEqual(actionCommand.Params) ||
                                 Params == null && actionCommand.Params == null;
        
            return string.Equals(Name, actionCommand.Name) && 
                   paramsAreEqual;
        }
    }
}
