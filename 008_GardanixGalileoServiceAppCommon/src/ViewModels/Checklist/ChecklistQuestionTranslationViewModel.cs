/*
 * Holds one locale's wording of a checklist question's inspection, acceptance criteria and method.
 * A readable locale name is derived from the Locale code each time it is set. The two data checks
 * let callers tell a fully filled, partly filled or empty translation apart.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using AutoMapper;
using Caliburn.Micro;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Logging;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.MachineInteraction;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Checklist
{
    public class ChecklistQuestionTranslationViewModel : PropertyChangedBase
    {
        public int ChecklistQuestionTranslationID { get; set; }

        public int ChecklistQuestionID { get; set; }

        /// <summary>
        /// Has no setter; only the Locale setter fills it, raising its notification after the
        /// notification for Locale.
        /// </summary>
        private string _LocaleName;
        public string LocaleName
        {
            get { return _LocaleName; }
        }

        private string _Locale;
        public string Locale
        {
            get { return _Locale; }
            set
            {
                if (_Locale != value)
                {
                    _Locale = value;

                    NotifyOfPropertyChange(() => Locale);

                    // GetCultureInfo throws for a null or unrecognised culture name, and the catch
                    // then shows the raw code instead. Example: "fr-FR" gives that culture's
                    // display name, while an unrecognised code is shown as typed.
                    try
                    {
                        _LocaleName = System.Globalization.CultureInfo.GetCultureInfo(value).DisplayName;
                    }
                    catch
                    {
                        _LocaleName = value;
                    }

                    NotifyOfPropertyChange(() => LocaleName);
                }
            }
        }

        private string _Inspection;
        public string Inspection
        {
            get { return _Inspection; }
            set
            {
                if (_Inspection != value)
                {
                    _Inspection = value;

                    NotifyOfPropertyChange(() => Inspection);
                }
            }
        }

        private string _AcceptanceCriteria;
        public string AcceptanceCriteria
        {
            get { return _AcceptanceCriteria; }
            set
            {
                if (_AcceptanceCriteria != value)
                {
                    _AcceptanceCriteria = value;

                    NotifyOfPropertyChange(() => AcceptanceCriteria);
                }
            }
        }

        private string _Method;
        public string Method
        {
            get { return _Method; }
            set
            {
                if (_Method != value)
                {
                    _Method = value;

                    NotifyOfPropertyChange(() => Method);
                }
            }
        }

        /// <summary>
        /// True only when all three texts contain non-whitespace; HasAnyData is true when at least
        /// one does. Example: with only Inspection filled, HasAllData is false and HasAnyData is
        /// true.
        /// </summary>
        public bool HasAllData()
        {
            return !string.IsNullOrWhiteSpace(Inspection)
                && !string.IsNullOrWhiteSpace(AcceptanceCriteria)
                && !string.IsNullOrWhiteSpace(Method);
        }

        public bool HasAnyData()
        {
            return !string.IsNullOrWhiteSpace(Inspection)
                || !string.IsNullOrWhiteSpace(AcceptanceCriteria)
                || !string.IsNullOrWhiteSpace(Method);
        }
    }
}
