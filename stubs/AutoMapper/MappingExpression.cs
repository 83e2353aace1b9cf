// Stand-in for AutoMapper 3.x's mapping configuration: ForMember (MapFrom, ResolveUsing) and
// ReverseMap on a map made by Mapper.CreateMap.
using System;
using System.Linq.Expressions;

namespace AutoMapper
{
    public interface IMappingExpression<TSource, TDestination>
    {
        IMappingExpression<TSource, TDestination> ForMember(Expression<Func<TDestination, object>> destinationMember, Action<IMemberConfigurationExpression<TSource>> memberOptions);
        IMappingExpression<TDestination, TSource> ReverseMap();
    }

    public interface IMemberConfigurationExpression<TSource>
    {
        void MapFrom<TMember>(Func<TSource, TMember> sourceMember);
        void ResolveUsing(Func<ResolutionResult, object> resolver);
    }

    /// <summary>What a resolver is handed: the context of the member being mapped.</summary>
    public class ResolutionResult
    {
        public ResolutionResult(ResolutionContext context) { Context = context; }
        public ResolutionContext Context { get; private set; }
    }

    public class ResolutionContext
    {
        public ResolutionContext(object sourceValue) { SourceValue = sourceValue; }
        /// <summary>The source object being mapped.</summary>
        public object SourceValue { get; private set; }
    }

    internal class MappingExpression<TSource, TDestination> : IMappingExpression<TSource, TDestination>, IMemberConfigurationExpression<TSource>
    {
        private readonly Mapper.TypeMap _map;
        private string _member;

        public MappingExpression(Mapper.TypeMap map) { _map = map; }

        public IMappingExpression<TSource, TDestination> ForMember(Expression<Func<TDestination, object>> destinationMember, Action<IMemberConfigurationExpression<TSource>> memberOptions)
        {
            var body = destinationMember.Body is UnaryExpression unary ? unary.Operand : destinationMember.Body;
            // A destination expression that is not a plain member access makes this cast throw
            // InvalidCastException, where AutoMapper rejects it with an ArgumentException.
            _member = ((MemberExpression)body).Member.Name;
            memberOptions(this);
            return this;
        }

        public IMappingExpression<TDestination, TSource> ReverseMap()
        {
            return Mapper.CreateMap<TDestination, TSource>();
        }

        public void MapFrom<TMember>(Func<TSource, TMember> sourceMember)
        {
            // A NullReferenceException thrown inside the lambda propagates here, whereas
            // AutoMapper 3.x catches it and maps null.
            _map.Members[_member] = source => sourceMember((TSource)source);
        }

        public void ResolveUsing(Func<ResolutionResult, object> resolver)
        {
            _map.Members[_member] = source => resolver(new ResolutionResult(new ResolutionContext(source)));
        }
    }
}
