namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// Bit positions in the state a command view item reports (PollOnceCommandState): the bit
    /// UserInterface is set when the item's own check allows it, Command when its command can run.
    /// </summary>
    public static class CommandState
    {
        public const int UserInterface = 0;
        public const int Command = 1;
    }
}
