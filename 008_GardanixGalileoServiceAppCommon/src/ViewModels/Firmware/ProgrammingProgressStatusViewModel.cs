/*
 * Holds the state of one programming step for display: which step it is, how far it has got, and a
 * translated label for it. DisplayText is computed on every read, using the translator given at
 * construction and keyed by the step, so setting Step also raises a change for DisplayText.
 * Setters raise notifications only when the value actually differs.
 */
using Caliburn.Micro;
using System;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.MachineInteraction.Programming;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Firmware
{
    public class ProgrammingProgressStatusViewModel : PropertyChangedBase
    {
        private ITextTranslator _translator;

        public ProgrammingProgressStatusViewModel(ITextTranslator translator)
        {
            _translator = translator;
        }

        public string DisplayText
        {
            get
            {
                // For step ReadingFile the key is "ProgrammingStep.ReadingFile", and the enum name
                // itself is passed as the second argument.
                return _translator.GetTranslation(string.Format("ProgrammingStep.{0}", this.Step), Step.ToString());
            }
        }

        private ProgrammingProgress _Progress;
        public ProgrammingProgress Progress
        {
            get
            {
                return _Progress;
            }

            set
            {
                if (_Progress != value)
                {
                    _Progress = value;
                    NotifyOfPropertyChange(() => Progress);
                }
            }
        }
        private ProgrammingStep _Step;
        public ProgrammingStep Step
        {
            get
            {
                return _Step;
            }

            set
            {
                if (_Step != value)
                {
                    _Step = value;
                    NotifyOfPropertyChange(() => Step);
                    NotifyOfPropertyChange(() => DisplayText);
                }
            }
        }

    }
}
