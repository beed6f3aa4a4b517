using System.Collections.Generic;

namespace VsClaudeMcp.Vsix
{
    /// <summary>
    /// The launch that was waiting when sign-in or the licence stopped it: which conversation to
    /// resume (none for a fresh one) and the prompt that was being sent, so the panel can go on
    /// once the gate is passed.
    /// </summary>
    internal sealed class SessionResume
    {
        /// <summary>A new conversation, with nothing waiting to be sent.</summary>
        public static readonly SessionResume Fresh = new SessionResume(null, null, null);

        private SessionResume(string sessionId, string prompt, IList<Attachment> attachments)
        {
            SessionId = sessionId;
            Prompt = prompt;
            Attachments = attachments ?? new List<Attachment>();
        }

        /// <summary>The conversation to resume (passed as --resume); null for a fresh one.</summary>
        public string SessionId { get; }
        /// <summary>The prompt that was blocked; null when none was.</summary>
        public string Prompt { get; }
        public IList<Attachment> Attachments { get; }

        public static SessionResume For(string sessionId, string prompt, IList<Attachment> attachments) =>
            new SessionResume(sessionId, prompt, attachments);
    }
}
