/*
 * Registers CustomMapper with PetaPoco for the assembly holding RuleSetApplicationType; its
 * conversions apply only after Initialize runs.
 */
using PetaPoco;
using System.Reflection;
using Gardanix.Galileo.Library.Logging;
using AutoMapper;

namespace Gardanix.Galileo.Repository
{
    public class PetaPocoRepositoryInitializer
    {
        public static void Initialize()
        {
            Mappers.Register(Assembly.GetAssembly(typeof(RuleSetApplicationType)), new CustomMapper());
        }
    }
}
