namespace ElveBex.AI
{
    public sealed partial class AIModelOperationTools
    {
    }
}
