using System;

namespace Heroica
{
    // A refusal worded for the player; its message is shown as it is.
    internal class InstallException : Exception
    {
        public InstallException(string message) : base(message)
        {
        }
    }
}
