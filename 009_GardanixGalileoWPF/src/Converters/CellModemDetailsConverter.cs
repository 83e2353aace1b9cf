/*
 * Turns raw cell-modem gauges into display gauges. Raw titles map to three translated titles, and
 * any gauge whose title is not one of those is hidden. When a gauge value arrives, Transform runs
 * a transformer chosen by that title, and the transformer pushes derived values into other gauges
 * found by title in GaugesView. The CellConn value becomes the NetworkStatus gauge's translated
 * value and then reads Yes or No. The NetworkStatus value becomes the SignalStrengthBars gauge's
 * "n/5" only when CellConn reads Yes, and N/A otherwise.
 */
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Logging;
using Gardanix.Galileo.WPF.ViewModels.Testing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gardanix.Galileo.WPF.Converters
{
    public class CellModemDetailsConverter
    {
        public CompositeGaugeViewModel GaugesView { get; set; }

        /// <summary>
        /// All dictionary keys and comparisons use these translated texts, so gauge titles must
        /// carry the same translated text to match.
        /// </summary>
        private readonly GaugeStringValues _strings = new GaugeStringValues(new TextTranslator());
        private readonly Dictionary<string, Func<object, object>> _transformers;
        private readonly Dictionary<object, Func<object, object>> _translators;

        private Dictionary<string, string> _gaugeTitleTranslations;
        private Dictionary<object, string> _gaugeValueTranslations;

        public CellModemDetailsConverter()
        {
            InitializeTranslations();

            // initialize the translators from simple gauge value to rich display value
            _translators = new Dictionary<object, Func<object, object>>();

            _translators[_strings.CellConn] = value =>
            {
                // Exact string match with the translated Connected text; any other value,
                // including null, gives No.
                return (string)value == _strings.Connected ? _strings.Yes : _strings.No;
            };

            _translators[_strings.NetworkStatus] = value =>
            {
                object translation;

                // first attempt to translate from the complex target Modem gauge value
                if (TryTranslateValue(
                    currentValue: $"Modem:{GetTargetGaugeValue("Modem Type")}",
                    newValue: out translation))
                {
                    return translation;
                }

                if (TryTranslateValue(currentValue: value, newValue: out translation))
                {
                    return translation;
                }

                // Values with no entry fall back to Connected. For example, "Not Registered,
                // searching for network" gives BadConn, while an unlisted status or a null value
                // gives Connected.
                return _strings.Connected;
            };

            _translators[_strings.SignalStrengthBars] = value =>
            {
                // For example, 3 becomes "3/5".
                return $"{value}/5";
            };

            // initialize the gauge value transformers
            _transformers = new Dictionary<string, Func<object, object>>();

            _transformers[_strings.CellConn] = value =>
            {
                // If the NetworkStatus gauge is absent, this is null and the CellConn translator
                // then gives No.
                var transformedValue = SetTargetGaugeValue(
                    targetGaugeTitle: _strings.NetworkStatus,
                    value: value);

                return _translators[_strings.CellConn].Invoke(transformedValue);
            };

            _transformers[_strings.NetworkStatus] = value =>
            {
                // Compares against Yes, the output of the CellConn translator, so the result
                // depends on the value the CellConn gauge currently holds.
                if ((string)GetTargetGaugeValue(targetGaugeTitle: _strings.CellConn) == _strings.Yes)
                {
                    SetTargetGaugeValue(_strings.SignalStrengthBars, value);
                }
                else
                {
                    SetTargetGaugeValue(_strings.SignalStrengthBars, _strings.NA, translate: false);
                }

                // Returns the literal string "unchanged" instead of a display value; the real work
                // is done on the SignalStrengthBars gauge.
                return "unchanged";
            };

            _transformers[_strings.SignalStrengthBars] = value =>
            {
                return "unchanged";
            };
        }


        private void InitializeTranslations()
        {
            // initialize simple gauge title to rich title translations
            _gaugeTitleTranslations = new Dictionary<string, string>
            {
                { "Registration Status", _strings.CellConn },
                { "Signal Strength Bars", _strings.NetworkStatus },
                { "Presence", _strings.SignalStrengthBars }
            };

            // initialize simple gauge value to rich value translations
            _gaugeValueTranslations = new Dictionary<object, string>
            {
                { "Modem:Not Set", _strings.ModemCommFailed },
                { "Modem:Unknown", _strings.ModemCommFailed },

                { "Not Registered, not searching for network", _strings.NoConn },
                { "Not Registered, searching for network", _strings.BadConn },

                { "Unknown", _strings.NoConn },
                { "No Status", _strings.NoConn },
                { "Registration denied", _strings.NoConn }
            };
        }

        /// <summary>
        /// Matching is on gauge.Title against the translated titles, so transformers only fire for
        /// titles that have already been translated.
        /// </summary>
        public object Transform(GaugeViewModel gauge, object value)
        {
            // set the visibility of the gauge based on visibility of rich titles
            gauge.IsVisible = _gaugeTitleTranslations.ContainsValue(gauge.Title);

            if (_transformers.ContainsKey(gauge.Title))
            {
                return _transformers[gauge.Title].Invoke(value);
            }

            return value;
        }

        public string TranslateGaugeTitle(string gaugeTitle)
        {
            // Titles with no entry, such as "Modem Type", are returned as they are, and Transform
            // later hides them.
            if (_gaugeTitleTranslations.ContainsKey(gaugeTitle))
            {
                return _gaugeTitleTranslations[gaugeTitle];
            }

            return gaugeTitle;
        }

        private object GetTargetGaugeValue(string targetGaugeTitle)
        {
            // GaugesView must be set before any transformer or translator runs; a missing gauge
            // gives null.
            return GaugesView
                .Gauges
                .FirstOrDefault(gauge => gauge.Title == targetGaugeTitle)?
                .Value;
        }

        private object SetTargetGaugeValue(string targetGaugeTitle, object value, bool translate = true)
        {
            var targetGauge = GaugesView
                .Gauges
                .FirstOrDefault(gauge => gauge.Title == targetGaugeTitle);

            if (targetGauge == null)
            {
                // may not be in the report
                return null;
            }

            // The indexer throws for a title with no translator, but it is only reached with
            // NetworkStatus or SignalStrengthBars, which both have one.
            var transformedValue = translate ? _translators[targetGaugeTitle](value) : value;

            targetGauge.Value = transformedValue;

            return transformedValue;
        }

        private bool TryTranslateValue(object currentValue, out object newValue)
        {
            newValue = null;

            // The null check is needed because Dictionary.ContainsKey throws on a null key.
            if (currentValue != null && _gaugeValueTranslations.ContainsKey(currentValue))
            {
                newValue = _gaugeValueTranslations[currentValue];
                return true;
            }

            return false;
        }

        #region Private Class

        /// <summary>
        /// Each field holds the translator's text for a key, with English text also passed to it,
        /// resolved once when the converter is built.
        /// </summary>
        private class GaugeStringValues
        {
            public readonly string CellConn;
            public readonly string NetworkStatus;
            public readonly string SignalStrengthBars;

            public readonly string ModemCommFailed;
            public readonly string BadConn;
            public readonly string NoConn;

            public readonly string Connected;
            public readonly string Yes;
            public readonly string No;
            public readonly string NA;

            public GaugeStringValues(ITextTranslator translator)
            {
                this.CellConn = translator.GetTranslation("CellConn", "Cellular Connection");
                this.NetworkStatus = translator.GetTranslation("NetworkStatus", "Network Status");
                this.SignalStrengthBars = translator.GetTranslation("SignalStrengthBars", "Signal Strength Bars");

                this.ModemCommFailed = translator.GetTranslation("ModemCommFailed", "Modem communication failed");
                this.BadConn = translator.GetTranslation("BadConn", "Poor cellular connection");
                this.NoConn = translator.GetTranslation("NoConn", "No cellular connection");

                this.Connected = translator.GetTranslation("Connected", "Connected");
                this.Yes = translator.GetTranslation("Yes", "Yes");
                this.No = translator.GetTranslation("No", "No");
                this.NA = translator.GetTranslation("NotApplicableAbbr", "N/A");
            }
        }

        #endregion
    }
}
