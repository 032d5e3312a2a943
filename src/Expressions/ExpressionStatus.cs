/*
 * One error status, plus function-call verification levels from none to throwing.
 */
namespace DialogueSystem.Runtime.Expressions
{
    public enum ExpressionStatus
    {
        ERROR,
    }
    
    public enum FuncCallVerificationLevel
    {
        NONE, WARN, ERROR, THROW
    }
}
