/*
 * Describes one setup step. Equality compares Silent, Log and ActionCommand, so steps that differ
 * only in IsMoveFolder or AppFolder compare equal.
 */
namespace SetupUtilities
{
    public class ActionStep
    {
        public bool Silent { get; set; }
        public bool Log { get; set; }
        public bool IsMoveFolder { get; set; }

        public string AppFolder { get; set; }
        
        public ActionCommand ActionCommand { get; set; }

        public override bool Equals(object obj)
        {
            var actionStep = obj as ActionStep;
            return actionStep != null && 
                   Silent.Equals(actionStep.Silent) && 
                   Log.Equals(actionStep.Log) &&
                   ActionCommand.Equals(actionStep.ActionCommand);
        }
    }
}
