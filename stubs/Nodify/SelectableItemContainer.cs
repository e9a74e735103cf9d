// Stands in for the Nodify node-editor library for Avalonia (not served here): only the members
// that the flow editor (Evrizo.App) and the ADE flow canvas (Evrizo.Ade) use.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.VisualTree;

namespace Nodify
{
    /// <summary>
    /// Content shown on the editor's canvas that can be selected. An item placed inside another
    /// (a <see cref="Node"/> inside its <see cref="ItemContainer"/>) follows that item's selection.
    /// </summary>
    public class SelectableItemContainer : ContentControl
    {
        public static readonly StyledProperty<bool> IsSelectedProperty =
            SelectingItemsControl.IsSelectedProperty.AddOwner<SelectableItemContainer>();

        public static readonly StyledProperty<IDataTemplate?> HeaderTemplateProperty =
            AvaloniaProperty.Register<SelectableItemContainer, IDataTemplate?>(nameof(HeaderTemplate));

        public static readonly StyledProperty<IDataTemplate?> FooterTemplateProperty =
            AvaloniaProperty.Register<SelectableItemContainer, IDataTemplate?>(nameof(FooterTemplate));

        private IDisposable? _ownerSelection;

        public bool IsSelected
        {
            get => GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }

        public IDataTemplate? HeaderTemplate
        {
            get => GetValue(HeaderTemplateProperty);
            set => SetValue(HeaderTemplateProperty, value);
        }

        public IDataTemplate? FooterTemplate
        {
            get => GetValue(FooterTemplateProperty);
            set => SetValue(FooterTemplateProperty, value);
        }

        /// <summary>The editor this item was last shown in.</summary>
        public NodifyEditor? Editor { get; private set; }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            Editor = this.FindAncestorOfType<NodifyEditor>();
            if (this.FindAncestorOfType<SelectableItemContainer>() is { } owner)
            {
                _ownerSelection = this.Bind(IsSelectedProperty, owner.GetObservable(IsSelectedProperty));
            }
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            _ownerSelection?.Dispose();
            _ownerSelection = null;
            base.OnDetachedFromVisualTree(e);
        }
    }
}
