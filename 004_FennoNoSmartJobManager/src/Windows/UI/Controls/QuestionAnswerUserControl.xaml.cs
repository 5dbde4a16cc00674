/*
 * Shows a question pushed by NotificationProvider and writes the user's answer back to the
 * NotificationProviderBlockObject that carried it. On a request, the block is stored as pending. A
 * question whose fields are all hidden is submitted at once. Otherwise list and multi-select items
 * are preselected from their current field values and the question is published through
 * DisplayedQuestion. A button field click sets that field's Value to true and submits, which
 * copies the selections back into field values and marks the block answered. Unloading while a
 * question is pending sets the block's Value without setting UserAnswered.
 */
using FennoNo.SmartJobManager.Library.ApiModels;
using FennoNo.SmartJobManager.Library.Notification;
using FennoNo.SmartJobManager.Windows.Control;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace FennoNo.SmartJobManager.Windows.UI.Controls
{
    /// <summary>
    /// Interaction logic for QuestionAnswerUserControl.xaml
    /// </summary>
    public partial class QuestionAnswerUserControl : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// The block awaiting an answer; null when none is pending.
        /// </summary>
        private NotificationProviderBlockObject questionAnswered;
        private Question displayedQuestion;

        public event EventHandler QuestionDisplayRequested;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public Question DisplayedQuestion 
        { 
            get { return displayedQuestion; }
            set
            {
                displayedQuestion = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(DisplayedQuestion)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ControlVisible)));
            }
        }

        /// <summary>
        /// True while a question is shown; the DisplayedQuestion setter raises PropertyChanged for
        /// it.
        /// </summary>
        public bool ControlVisible => displayedQuestion != null;

        public QuestionAnswerUserControl()
        {
            InitializeComponent();

            // The subscription is removed on Unloaded and made again on Loaded.
            NotificationProvider.QuestionDisplayRequested += NotificationProvider_QuestionDisplayRequested;
        }

        private void NotificationProvider_QuestionDisplayRequested(object sender, NotificationProviderBlockObject e)
        {
            questionAnswered = e;

            // An empty Fields list also passes All, so it is submitted at once. DisplayedQuestion
            // has not been set yet, so SubmitAnswer skips copying field values and only marks the
            // block.
            if (e.Question.Fields.All(x => x.Type == FieldTypes.Hidden))
            {
                SubmitAnswer();
                return;
            }

            // Set everything that is required to Index and Multiselect fields
            foreach (var field in e.Question.Fields.OfType<ListField>().Where(x => x.Items.Count > 0))
            {
                // Example: items A and B with a null Value selects A; a Value equal to B's value
                // selects B. First throws if no item's value matches.
                if(field.Value == null)
                {
                    field.Items[0].Selected = true;
                }
                else
                {
                    field.Items.First(x => Equals(x.Value, field.Value)).Selected = true;
                }                
            }
            foreach (var field in e.Question.Fields.OfType<MultiSelectField>())
            {
                // A Value that is not an object[] leaves every item as it was.
                var values = field.Value as object[];
                if (values != null)
                {
                    field.Items.Where(x => values.Any(y => Equals(y, x.Value))).ToList().ForEach(x => x.Selected = true);
                }
            }

            DisplayedQuestion = e.Question;
            QuestionDisplayRequested?.Invoke(this, new EventArgs());
        }

        private void SubmitAnswer()
        {
            if (displayedQuestion != null)
            {
                foreach (var field in displayedQuestion.Fields.OfType<ListField>().Where(x => x.Items.Count > 0))
                {
                    // Takes the first selected item; First throws if a list field has no selected
                    // item.
                    field.Value = field.Items.First(x => x.Selected == true).Value;
                }
                foreach (var field in displayedQuestion.Fields.OfType<MultiSelectField>())
                {
                    // No selected items give an empty array, not null.
                    field.Value = field.Items.Where(x => x.Selected == true).Select(x => x.Value).ToArray();
                }
            }

            // Requires a pending block, which holds whenever SubmitAnswer is reached from a
            // request or from a button on the shown question.
            questionAnswered.UserAnswered = true;
            questionAnswered.Value = true;
            // Cleared after the block is marked, so ControlVisible turns false and the next
            // request starts with no pending block.
            DisplayedQuestion = null;
            questionAnswered = null;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Removed first, so the first Loaded after the constructor keeps a single subscription.
            NotificationProvider.QuestionDisplayRequested -= NotificationProvider_QuestionDisplayRequested;
            NotificationProvider.QuestionDisplayRequested += NotificationProvider_QuestionDisplayRequested;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            NotificationProvider.QuestionDisplayRequested -= NotificationProvider_QuestionDisplayRequested;
            if (questionAnswered != null)
            {
                // UserAnswered is left unchanged and questionAnswered is not cleared, so the block
                // is released without being recorded as a user answer.
                questionAnswered.Value = true;
            }
        }

        /// <summary>
        /// The clicked Button's DataContext is taken to be the Field it represents; its Value is
        /// set to true before the submit copies the other fields.
        /// </summary>
        private void ButtonField_Click(object sender, RoutedEventArgs e)
        {
            (((sender as Button).DataContext as Field)).Value = true;
            SubmitAnswer();
        }
    }
}
