/*
 * Registers, on AutoMapper's static Mapper, the conversions between firmware packaging, device
 * module, checklist and log models and the view models that edit or show them. Configure must run
 * before any Mapper.Map call between these types, because a pair can only be mapped once its map
 * is created here. Most pairs add ReverseMap so that edited view models can be mapped back. A
 * ForMember placed after ReverseMap applies only to the reverse direction.
 */
using AutoMapper;
using Caliburn.Micro;
using Gardanix.Galileo.API.System;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.Library.Firmware;
using Gardanix.Galileo.Library.Logging;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Checklist;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Device;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.FirmwarePackager;
using Gardanix.Galileo.WPF.ViewModels;

namespace Gardanix.Galileo.ServiceApp.Common
{
    public static class AutoMapperConfig
    {
        public static void Configure()
        {
            // Both directions carry the product ID through the number. A manifest ID of 255
            // becomes ProductIDNumber 255 and ProductID "FF", and maps back as 255 taken from
            // ProductIDNumber.
            Mapper.CreateMap<PackageManifest, PackagerViewModel>()
                .ForMember(m => m.ProductIDNumber, m => m.MapFrom(t => t.ProductID))
                // ProductID is the hex view of ProductIDNumber, so it takes the number in hex.
                .ForMember(m => m.ProductID, m => m.MapFrom(t => t.ProductID.ToString("X")))
                .ReverseMap()
                .ForMember(m => m.ProductID, m => m.MapFrom(t => t.ProductIDNumber));

            Mapper.CreateMap<FirmwareFile, FirmwareFileViewModel>().ReverseMap();
            // Each direction reads the whole source object from Context.SourceValue and copies its
            // file list into a new collection. The target therefore never holds the source's own
            // list instance.
            Mapper.CreateMap<PackageManifestTarget, PackageTargetViewModel>()
                .ForMember(m => m.Files, a => a.ResolveUsing(f => new BindableCollection<FirmwareFile>(((PackageManifestTarget)f.Context.SourceValue).FirmwareFiles)))
                .ReverseMap()
                .ForMember(m => m.FirmwareFiles, a => a.ResolveUsing(f => new System.Collections.Generic.List<FirmwareFileViewModel>(((PackageTargetViewModel)f.Context.SourceValue).Files)));


            Mapper.CreateMap<Module, ModuleViewModel>();

            // Step and SortOrder hold the same position under different names, and both directions
            // map it explicitly so a question's order survives a round trip.
            Mapper.CreateMap<ChecklistQuestionViewModel, FullChecklistQuestion>()
                .ForMember(m => m.SortOrder, m => m.MapFrom(t => t.Step))
                .ReverseMap()
                .ForMember(m => m.Step, m => m.MapFrom(t => t.SortOrder));
            Mapper.CreateMap<ChecklistQuestionTranslationViewModel, ChecklistQuestionTranslation>()
                .ReverseMap();
            Mapper.CreateMap<ChecklistQuestionFilterRuleViewModel, ChecklistQuestionFilterRule>()
                .ReverseMap();
            Mapper.CreateMap<ChecklistQuestionFilterRuleSetViewModel, FullChecklistQuestionFilterRuleSet>()
                .ReverseMap();
            Mapper.CreateMap<ChecklistQuestionMachineAssignmentViewModel, ChecklistQuestionMachineAssignment>()
              .ReverseMap();
            Mapper.CreateMap<ChecklistQuestionLocationAssignmentViewModel, ChecklistQuestionLocationAssignment>()
                 .ReverseMap();
            Mapper.CreateMap<ChecklistQuestionImageViewModel, ChecklistQuestionImage>()
                .ReverseMap();
            // This map is one-way: a translation can fill a question view model, but not the other
            // way round.
            Mapper.CreateMap<ChecklistQuestionTranslationViewModel, ChecklistQuestionViewModel>();

            // The maps of the WPF library's copy, which is not built: the checklist repository's and
            // the debug log's.
            Mapper.CreateMap<ChecklistQuestionFilterRuleSet, FullChecklistQuestionFilterRuleSet>().ReverseMap();
            Mapper.CreateMap<FullChecklistQuestion, ChecklistQuestion>();
            Mapper.CreateMap<LogData, LogDataModel>();
        }
    }
}
