/*
 * Acts as the IServiceProvider handed to markup extensions while objects are built. It answers the
 * root-object, parent-stack, value-target and URI services itself and passes every other request
 * to the parent provider given at construction. PushParent and PopParent keep a stack whose last
 * entry is reported as the target object. Parents lists that stack, then the parent provider's
 * stack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;

namespace CompiledAvaloniaXaml;

public static class XamlIlContext
{
    /// <summary>
    /// The service provider a builder works through: its own parent stack on top of the parent
    /// provider's, the name scope of the template being built and the base URI of the theme.
    /// </summary>
    public class Context<TTarget> : IServiceProvider, IRootObjectProvider, IAvaloniaXamlIlEagerParentStackProvider,
        IProvideValueTarget, IUriContext
    {
        /// <summary>
        /// Parent provider used as the fallback for services and values this context does not hold;
        /// it may be null, and then each fallback yields null.
        /// </summary>
        private readonly IServiceProvider? _sp;
        private Uri? _baseUri;

        public Context(IServiceProvider? parentServices)
        {
            _sp = parentServices;
            AvaloniaNameScope = parentServices?.GetService(typeof(INameScope)) as INameScope;
        }

        public TTarget? RootObject { get; set; }
        public object? IntermediateRoot { get; set; }
        public object? ProvideTargetProperty { get; set; }
        public INameScope? AvaloniaNameScope { get; set; }
        public List<object> ParentsStack { get; } = new();

        public void PushParent(object parent) => ParentsStack.Add(parent);
        /// <summary>
        /// Must follow a matching PushParent; on an empty stack RemoveAt(-1) throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public void PopParent() => ParentsStack.RemoveAt(ParentsStack.Count - 1);

        public Uri BaseUri
        {
            // A value set here wins; otherwise the parent's IUriContext is asked, and the result
            // is null when neither has one.
            get => _baseUri ?? (_sp?.GetService(typeof(IUriContext)) as IUriContext)?.BaseUri!;
            set => _baseUri = value;
        }

        object IRootObjectProvider.RootObject =>
            RootObject ?? (_sp?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject!;
        object IRootObjectProvider.IntermediateRootObject => IntermediateRoot!;

        /// <summary>
        /// The most recently pushed object is the target; an empty stack reports null.
        /// </summary>
        object IProvideValueTarget.TargetObject => ParentsStack.Count > 0 ? ParentsStack[^1] : null!;
        object IProvideValueTarget.TargetProperty => ProvideTargetProperty!;

        public IReadOnlyList<object> DirectParentsStack => ParentsStack;
        public IAvaloniaXamlIlEagerParentStackProvider? ParentProvider =>
            (_sp?.GetService(typeof(IAvaloniaXamlIlParentStackProvider)) as IAvaloniaXamlIlParentStackProvider)
                ?.AsEagerParentStackProvider();

        /// <summary>
        /// Nearest first: this context's own stack reversed, so the last pushed comes first,
        /// followed by the parent provider's parents.
        /// </summary>
        public IEnumerable<object> Parents =>
            Enumerable.Reverse(ParentsStack).Concat(ParentProvider?.Parents ?? Enumerable.Empty<object>());

        public object? GetService(Type serviceType)
        {
            // Returning this context for these four types lets nested extensions see its stack and
            // root rather than the parent's.
            if (serviceType == typeof(IRootObjectProvider) || serviceType == typeof(IAvaloniaXamlIlParentStackProvider)
                || serviceType == typeof(IProvideValueTarget) || serviceType == typeof(IUriContext))
                return this;
            // A scope taken from the parent at construction or set later wins; when it is null,
            // the request falls through to the parent provider.
            if (serviceType == typeof(INameScope) && AvaloniaNameScope is not null)
                return AvaloniaNameScope;
            return _sp?.GetService(serviceType);
        }
    }
}
