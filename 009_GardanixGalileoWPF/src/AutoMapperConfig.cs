/*
 * Registers the static AutoMapper maps, so it must run before any Mapper.Map call: rule sets map
 * both ways through ReverseMap, while questions and log data map only one way.
 */
using AutoMapper;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.Library.Logging;
using Gardanix.Galileo.WPF.ViewModels;

namespace Gardanix.Galileo.WPF
{
    public static class AutoMapperConfig
    {
        public static void Configure()
        {
            Mapper.CreateMap<ChecklistQuestionFilterRuleSet, FullChecklistQuestionFilterRuleSet>().ReverseMap();
            Mapper.CreateMap<FullChecklistQuestion, ChecklistQuestion>();
            Mapper.CreateMap<LogData, LogDataModel>();
        }
    }
}
