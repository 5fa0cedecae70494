namespace UiPath.TaskMining.Uploader.App.Core.Model
{
    /// <summary>
    /// A step of the sign-in, reported by SignInService and shown by the login view.
    /// </summary>
    public class SignInState
    {
        public static readonly SignInState None = new SignInState(null);
        public static readonly SignInState Entry = new SignInState("Preparing the sign-in...");
        public static readonly SignInState Final = new SignInState("Signed in.");

        protected SignInState(string message)
        {
            Message = message;
        }

        /// <summary>
        /// What the login view shows for this step.
        /// </summary>
        public string Message { get; }

        /// <summary>
        /// The browser is open on the sign-in page; the app waits for its answer.
        /// </summary>
        public class WaitingSignInState : SignInState
        {
            public WaitingSignInState() : base("Complete the sign-in in your browser...")
            {
            }
        }
    }
}
