/*
 * Walks the questions returned for a multiple-job print request, showing each one to the user and
 * sending the answers back per job until the server returns no follow-up questions. One answers
 * dictionary, keyed by question id, lives for the whole request. A question seen again, for a
 * later job or in a follow-up round, is filled from the stored answer instead of being shown. A
 * false result from ShowQuestion stops the whole chain and is passed up as false.
 * IsQuestionDisplayed is true only while ShowQuestion is awaited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FennoNo.SmartJobManager.Library.ApiCaller;
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Windows.Control;

namespace FennoNo.SmartJobManager.Library.Notification
{
    public class NotificationProviderBlockObject
    {
        public NotificationProviderBlockObject(Question question)
        {
            Question = question;
        }

        public bool Value { get; set; }
        public bool UserAnswered { get; set; }
        public Question Question { get; set; }
   }

    public static class QuestionManager
    {
        public static bool IsQuestionDisplayed { get; private set; }
        public static async Task<bool> ManageQuestionsAsync(PrintMultipleJobsResponse allQuestions)
        {
            // No response means there is nothing to ask, which counts as success.
            if (allQuestions == null) return true;

            IDictionary<object, string> answers = new Dictionary<object, string>();
            foreach (var jobQuestions in allQuestions.Scripts)
            {
                // Jobs are handled in order, and the first false stops the remaining jobs from
                // being asked.
                if (!await ManageQuestionsAsync(jobQuestions.JobId, jobQuestions.FieldSets, answers))
                {
                    return false;
                }
            }

            return true;
        }

        private static async Task<bool> ManageQuestionsAsync(int jobId, Questions questions, IDictionary<object, string> answers)
        {
            foreach (var question in questions)
            {
                // Some questions depend on others         
                if (answers.ContainsKey(question.Id))
                {
                    string answer = answers[question.Id];
                    // A question answered with no field selected recorded null, and selects none.
                    var answeredField = question.Fields.FirstOrDefault(x => x.Name == answer);
                    // Only the matching field is set to true; the question's other fields keep
                    // whatever values they already had.
                    if (answeredField != null) answeredField.Value = true;
                    continue;
                }

                try
                {
                    // The finally block resets the flag even when ShowQuestion throws or returns
                    // false.
                    IsQuestionDisplayed = true;
                    var notificationProvider = new NotificationProvider();
                    var questionResult = await notificationProvider.ShowQuestion(question);
                    if (!questionResult)
                    {
                        return false;
                    }
                }
                finally
                {
                    IsQuestionDisplayed = false;
                }

                // An answer is recorded unless the question is a checkbox with no fields. The
                // stored value is the name of the first field whose Value is true, or null when
                // none is.
                if (question.Type != Question.QuestionType.CheckBox || question.Fields.FirstOrDefault() != null)
                {
                    answers.Add(question.Id, question.Fields.FirstOrDefault(x => x.Value is bool selected && selected)?.Name);
                }
            }

            // Sends this job's answers, taken from questions.Answers, and gets back any follow-up
            // questions.
            var nextQuestions =
                await ApiCallerAccessor.Caller
                    .AnswerQuestions(jobId, questions.Answers);
            if (nextQuestions != null && nextQuestions.Count > 0)
            {
                // The follow-ups must hold exactly one script for this job, or Single throws. They
                // share the same answers dictionary, and the recursion ends when the server
                // returns none.
                if (!await ManageQuestionsAsync(jobId, nextQuestions.Scripts.Single(x => x.JobId == jobId).FieldSets, answers)) return false;
            }

            return true;
        }
    }
}
