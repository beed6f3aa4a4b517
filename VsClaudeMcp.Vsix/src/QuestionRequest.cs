using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace VsClaudeMcp.Vsix
{
    // Claude asking the person something: an AskUserQuestion permission request.
    // This class decides it once: allow with the answers, or deny when the person
    // dismisses the question.
    internal sealed class QuestionOption
    {
        public string Label { get; set; }
        public string Description { get; set; }
    }

    // One question the tool asks, parsed out of the tool input.
    internal sealed class UserQuestion
    {
        public string Header { get; set; }      // short chip, e.g. "Repo"
        public string Text { get; set; }        // the full question, and the key Claude reads the answer by
        public bool MultiSelect { get; set; }
        public List<QuestionOption> Options { get; set; }
    }

    internal sealed class QuestionRequest
    {
        private readonly PermissionRequest _permission;
        private readonly JObject _originalInput;
        private readonly Dictionary<string, string> _answers =
            new Dictionary<string, string>(StringComparer.Ordinal);

        private QuestionRequest(PermissionRequest permission, JObject originalInput,
            List<UserQuestion> questions)
        {
            _permission = permission;
            _originalInput = originalInput;
            Questions = questions;
        }

        public List<UserQuestion> Questions { get; }

        public string ToolName => _permission.ToolName;

        // True once the underlying permission request has been settled.
        public bool IsSettled => _permission.IsSettled;

        // Null when this is not a question request or it holds no question with
        // text. Questions without text and options without a label are dropped.
        public static QuestionRequest TryCreate(PermissionRequest permission)
        {
            if (permission == null) return null;
            if (!string.Equals(permission.ToolName, "AskUserQuestion",
                StringComparison.Ordinal))
                return null;
            // Input that is not an object or has no questions array is not treated as a question
            // request.
            var questions = permission.Input?["questions"] as JArray;
            if (questions == null || questions.Count == 0) return null;

            var parsed = new List<UserQuestion>();
            foreach (var q in questions)
            {
                // A question whose fields have the wrong JSON type makes the cast throw; only
                // missing or blank text is skipped.
                var text = (string)q["question"];
                if (string.IsNullOrWhiteSpace(text)) continue;
                var options = new List<QuestionOption>();
                if (q["options"] is JArray raw)
                    foreach (var o in raw)
                    {
                        var label = (string)o["label"];
                        if (!string.IsNullOrWhiteSpace(label))
                            options.Add(new QuestionOption { Label = label, Description = (string)o["description"] });
                    }
                parsed.Add(new UserQuestion
                {
                    Header = (string)q["header"],
                    Text = text,
                    MultiSelect = (bool?)q["multiSelect"] == true,
                    Options = options,
                });
            }
            if (parsed.Count == 0) return null;
            // The unparsed input is kept so Submit can return it unchanged alongside the answers.
            return new QuestionRequest(permission, permission.Input, parsed);
        }

        public void Answer(UserQuestion question, string answer)
        {
            if (question == null || string.IsNullOrEmpty(question.Text)) return;
            // Answers are keyed by question text, so two questions with the same text share one
            // answer; a null answer is stored as empty.
            _answers[question.Text] = answer ?? "";
        }

        /// <summary>
        /// Counts distinct texts answered, so duplicate question texts can keep this false while
        /// every question is answered.
        /// </summary>
        public bool IsComplete => _answers.Count >= Questions.Count;

        // The updatedInput Claude answers with: the original input, unchanged, plus
        // an answers map from question text to the answer given.
        public void Submit()
        {
            // Cloned so the request's own input is not changed by adding answers.
            var input = _originalInput != null
                ? (JObject)_originalInput.DeepClone()
                : new JObject();
            var map = new JObject();
            foreach (var pair in _answers)
                map[pair.Key] = pair.Value;
            // Replaces any answers key already in the input.
            input["answers"] = map;
            _permission.Allow(input);
        }

        public void Dismiss() => _permission.Deny("The user dismissed the question without answering.");
    }
}
