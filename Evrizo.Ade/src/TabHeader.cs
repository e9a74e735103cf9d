/*
 * Grid used as a tab header with styled properties for the active state and a drop-indicator
 * thickness. When it becomes active, it posts a bring-into-view request at Loaded priority instead
 * of scrolling during the property change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Evrizo.Ade;

/// <summary>List card header; the viewport follows its owner after ADE selects it.</summary>
public sealed class TabHeader : Grid
{
	public static readonly StyledProperty<bool> IsActiveProperty =
		AvaloniaProperty.Register<TabHeader, bool>(nameof(IsActive));

	public static readonly StyledProperty<Thickness> DropIndicatorProperty =
		AvaloniaProperty.Register<TabHeader, Thickness>(nameof(DropIndicator));

	public Thickness DropIndicator
	{
		get => GetValue(DropIndicatorProperty);
		set => SetValue(DropIndicatorProperty, value);
	}

	public bool IsActive
	{
		get => GetValue(IsActiveProperty);
		set => SetValue(IsActiveProperty, value);
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property == IsActiveProperty && IsActive)
			Dispatcher.UIThread.Post(RevealIfActive, DispatcherPriority.Loaded);
	}

	private void RevealIfActive()
	{
		// Rechecked because the tab may have been deactivated between posting and running.
		if (IsActive)
			this.BringIntoView();
	}
}
