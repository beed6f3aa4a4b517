/*
 * Holds one pending permission question and turns a single allow or deny decision into a JSON
 * answer passed to the StreamJsonProtocol given at construction. Allow, Deny and MarkCancelled all
 * go through Claim, an atomic flip of _settled from 0 to 1. Whichever call reaches it first wins,
 * and every later call returns without sending anything.
 */
using Newtonsoft.Json.Linq;
using System.Threading;

namespace VsClaudeMcp.Vsix
{
    /// <summary>One permission question Claude has asked, waiting for Visual Studio to answer.</summary>
    /// <remarks>The answer is honoured at most once: any later answer, or a cancel, is dropped.</remarks>
    internal sealed class PermissionRequest
    {
        private readonly StreamJsonProtocol _protocol;
        /// <summary>
        /// Stays 0 while the question is open and becomes 1 once claimed; it is written only by the
        /// atomic swap in Claim.
        /// </summary>
        private int _settled;

        internal PermissionRequest(
            StreamJsonProtocol protocol,
            string requestId,
            string toolName,
            JObject input,
            string toolUseId,
            string description)
        {
            _protocol = protocol;
            RequestId = requestId;
            ToolName = toolName;
            Input = input;
            ToolUseId = toolUseId;
            Description = description;
        }

        public string RequestId { get; }
        public string ToolName { get; }
        public JObject Input { get; }
        public string ToolUseId { get; }
        public string Description { get; }
        public bool IsSettled => Volatile.Read(ref _settled) != 0;

        public void Allow()
        {
            Allow(null);
        }

        public void Allow(JObject updatedInput)
        {
            if (!Claim()) return;
            // With no replacement input, the original Input is sent back as updatedInput.
            var answer = new JObject
            {
                ["behavior"] = "allow",
                ["updatedInput"] = updatedInput ?? Input,
            };
            AttachToolUseId(answer);
            _protocol.AnswerPermission(this, answer, "allow " + ToolName);
        }

        public void Deny(string message)
        {
            if (!Claim()) return;
            // A null, empty or whitespace message is replaced by a fixed default text.
            var answer = new JObject
            {
                ["behavior"] = "deny",
                ["message"] = string.IsNullOrWhiteSpace(message) ? "Denied in Visual Studio." : message,
            };
            AttachToolUseId(answer);
            _protocol.AnswerPermission(this, answer, "deny " + ToolName);
        }

        /// <summary>Drop the question without sending an answer.</summary>
        internal void MarkCancelled()
        {
            // The result is ignored: cancelling only closes the request, so a later Allow or Deny
            // sends nothing.
            Claim();
        }

        private void AttachToolUseId(JObject answer)
        {
            // A null or empty tool use id leaves the toolUseID key out of the answer.
            if (!string.IsNullOrEmpty(ToolUseId))
            {
                answer["toolUseID"] = ToolUseId;
            }
        }

        private bool Claim()
        {
            // Swaps 0 for 1 atomically and returns true only to the caller that did the swap.
            return Interlocked.CompareExchange(ref _settled, 1, 0) == 0;
        }
    }
}
