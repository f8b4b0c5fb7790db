/// <summary>
/// Holds a nested integer sequence type; its only shown code is a constructor that keeps the given
/// state and the managed id of the thread that created the instance.
/// </summary>
internal static class Holder
{
    internal sealed class ThreadBoundSequence : SequenceBase<int>, IResourceScope, ISequence<int>, IMarker, IHasNext
    {
        private int state;

        private int current;

        private int initialThreadId;

        private int position;

        public int currentValue;

        [System.Diagnostics.DebuggerHidden]
        public ThreadBoundSequence(int state)
        {
            this.state = state;
            initialThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
        }
    }
}
