/*
 * View model for one checklist row. It copies the question's inspection, acceptance and method
 * texts, and swaps in the translation for the selected locale's two-letter language when one
 * exists. It also loads the first question image on the UI dispatcher. Status changes pass through
 * IsValueAllowed, which checks the question's EolAnswersAllowed characters, and each accepted
 * change stamps UtcAnswerTime. Whether an image is loaded decides which of the text or image views
 * is visible.
 */
namespace Gardanix.Galileo.WPF.ViewModels.Checklist
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Media;
    using Caliburn.Micro;
    using Library;
    using Library.Application;
    using Library.Logging;

    public class ChecklistItemViewModel : PropertyChangedBase
    {
        private IDialogService _dialogService;
        private ITextTranslator _textTranslator;
        private ImageSource _ImageSource;
        private TestStatus _Status = TestStatus.NotRun;

        public ChecklistItemViewModel(int step, FullChecklistQuestion question, IApplicationResourcesManager resources, IDialogService dialogService, ITextTranslator textTranslator, bool canSelectAnswers)
        {
            this.Step = step;
            this.Question = question;
            this._dialogService = dialogService;
            this._textTranslator = textTranslator;
            this.Inspection = question.Inspection;
            this.AcceptanceCriteria = question.AcceptanceCriteria;
            this.Method = question.Method;
            this.CanSelectAnswers = canSelectAnswers;

            if (resources != null)
            {
                // Matches on the two-letter code, e.g. "de", and the first match wins; with no
                // match the untranslated texts stay.
                ChecklistQuestionTranslation qt = question.Translations.FirstOrDefault(t => t.Locale == resources.SelectedLocale.TwoLetterISOLanguageName);

                if (qt != null)
                {
                    this.Inspection = qt.Inspection;
                    this.AcceptanceCriteria = qt.AcceptanceCriteria;
                    this.Method = qt.Method;
                }
            }

            if (question.Images.Any())
            {
                this.ImageHeight = question.Images[0].Height;
                this.ImageWidth = question.Images[0].Width;
                // Invoke blocks until the image source has been created on the UI thread, even
                // when the constructor runs on another thread.
                Application.Current.Dispatcher.Invoke(() => { this.ImageSource = question.Images[0].ImageContents.GetImageSource(); });
            }
        }

        public int Step { get; set; }

        public FullChecklistQuestion Question { get; set; }

        public DateTime UtcAnswerTime { get; set; }

        public bool CanSelectAnswers { get; set; }


        public TestStatus Status
        {
            get { return this._Status; }
            set
            {
                // NotRun is never allowed, so an answer cannot be cleared back to NotRun. Setting
                // the same value again does not refresh the answer time.
                if (this._Status != value && IsValueAllowed(value))
                {
                    this._Status = value;
                    UtcAnswerTime = DateTime.UtcNow;

                    this.NotifyOfPropertyChange(() => this.Status);
                }
            }
        }

        public Visibility NotApplicableVisibility
        {
            get
            {
                // Hidden keeps the button's layout space, so rows stay aligned whether or not N is
                // allowed.
                if (!IsValueAllowed(TestStatus.NotApplicable))
                {
                    return Visibility.Hidden;
                }

                return Visibility.Visible;
            }
        }

        private bool IsValueAllowed(TestStatus value)
        {
            switch (value)
            {
                case TestStatus.Pass:
                    // With allowed answers "AR", Pass and Fail are accepted, while NotApplicable
                    // is rejected and its button is hidden.
                    return this.Question.EolAnswersAllowed.Contains('A');
                case TestStatus.Fail:
                    return this.Question.EolAnswersAllowed.Contains('R');
                case TestStatus.NotApplicable:
                    return this.Question.EolAnswersAllowed.Contains('N');
                default:
                    return false;
            }
        }

        public void PopupDetails()
        {
            // Shows the acceptance and method texts as chosen in the constructor, possibly
            // translated.
            this._dialogService.ShowPrompt($"{this._textTranslator.GetTranslation("Acceptance", "Acceptance")}: {this.AcceptanceCriteria}\r\n\r\n{this._textTranslator.GetTranslation("Method", "Method")}: {this.Method}\r\n");
        }

        public string Inspection { get; set; }
        public string AcceptanceCriteria { get; set; }
        public string Method { get; set; }

        public int ImageHeight { get; set; }

        public int ImageWidth { get; set; }

        /// <summary>
        /// The text view shows only while no image is loaded.
        /// </summary>
        public bool TextViewIsVisible { get { return this.ImageSource == null; } }

        public bool ImageViewIsVisible { get { return !this.TextViewIsVisible; } }

        public ImageSource ImageSource
        {
            get { return this._ImageSource; }
            set
            {
                if (this._ImageSource != value)
                {
                    this._ImageSource = value;
                    // Both visibility properties derive from ImageSource, so they are re-announced
                    // with it.
                    this.NotifyOfPropertyChange(() => ImageSource);
                    this.NotifyOfPropertyChange(() => TextViewIsVisible);
                    this.NotifyOfPropertyChange(() => ImageViewIsVisible);
                }
            }
        }
    }
}
