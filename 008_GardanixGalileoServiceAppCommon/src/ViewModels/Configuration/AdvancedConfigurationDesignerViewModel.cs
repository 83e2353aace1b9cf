/*
 * Fills an AdvancedConfigurationViewModel with a fixed set of seven sample parameters instead of
 * loading them through the services the base type takes. The parameterless constructor passes null
 * for all five base constructor arguments, replaces Parameters with a hand-built
 * BindableCollection, and then marks the model as changed. Nothing is read from a machine
 * configuration: every entry wraps a fresh, default Parameter.
 */
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using Gardanix.Galileo.Library.MachineConfiguration;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Configuration
{
    /// <summary>
    /// Inherits all of its behaviour from AdvancedConfigurationViewModel and differs only in how it
    /// is constructed and populated.
    /// </summary>
    public class AdvancedConfigurationDesignerViewModel : AdvancedConfigurationViewModel
    {
        /// <summary>
        /// Every base constructor argument is null, so this instance gets its content only from the
        /// assignments in this constructor body.
        /// </summary>
        public AdvancedConfigurationDesignerViewModel() : base(null, null, null, null, null)
        {
            // Each ParameterViewModel wraps a new default Parameter with true as its second
            // argument. Its Name and Values are set through object initializers, which run after
            // the constructor has finished, so these settings are what the instance ends up
            // holding.
            Parameters = new BindableCollection<ParameterViewModel>(
                new List<ParameterViewModel>
                {
                    new ParameterViewModel(new Parameter(), true)
                    {
                       // Each of the first six parameters carries exactly one value, and that
                       // value has an empty child Values list. The seventh, Reverse Burnish, sets
                       // DataType to "Boolean" and has an empty value collection.
                       Name = "Cleaning Width",
                       Values = new BindableCollection<ParameterValue>(
                           new List<ParameterValue>
                           {
                               new ParameterValue()
                               {
                                   // Value names are plain strings. The single option here is
                                   // "610", while the following five parameters all use "W105C20"
                                   // as the name of their one option.
                                   Name = "610",
                                   Values = new List<ParameterValue>()
                               }
                           })
                    },

                    new ParameterViewModel(new Parameter(), true)
                    {
                       Name = "Battery",
                       Values = new BindableCollection<ParameterValue>(
                           new List<ParameterValue>
                           {
                               new ParameterValue()
                               {
                                   Name = "W105C20",
                                   Values = new List<ParameterValue>()
                               }
                           })
                    },

                    new ParameterViewModel(new Parameter(), true)
                    {
                       Name = "Drive Type",
                       Values = new BindableCollection<ParameterValue>(
                           new List<ParameterValue>
                           {
                               new ParameterValue()
                               {
                                   Name = "W105C20",
                                   Values = new List<ParameterValue>()
                               }
                           })
                    },

                    new ParameterViewModel(new Parameter(), true)
                    {
                       Name = "Cleaning Technology",
                       Values = new BindableCollection<ParameterValue>(
                           new List<ParameterValue>
                           {
                               new ParameterValue()
                               {
                                   Name = "W105C20",
                                   Values = new List<ParameterValue>()
                               }
                           })
                    },

                    new ParameterViewModel(new Parameter(), true)
                    {
                       Name = "Charger Location",
                       Values = new BindableCollection<ParameterValue>(
                           new List<ParameterValue>
                           {
                               new ParameterValue()
                               {
                                   Name = "W105C20",
                                   Values = new List<ParameterValue>()
                               }
                           })
                    },

                    new ParameterViewModel(new Parameter(), true)
                    {
                       Name = "Down Pressure",
                       Values = new BindableCollection<ParameterValue>(
                           new List<ParameterValue>
                           {
                               new ParameterValue()
                               {
                                   Name = "W105C20",
                                   Values = new List<ParameterValue>()
                               }
                           })
                    },

                    new ParameterViewModel(new Parameter(), true)
                    {
                       Name = "Reverse Burnish",
                       DataType = "Boolean",
                       Values = new BindableCollection<ParameterValue>()
                    }
                }
            );

            // Set last, after Parameters has been assigned, so the model starts in the changed
            // state with this sample data already in place.
            HasChanges = true;
        }
    }
}
