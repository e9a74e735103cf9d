/*
 * A base row for structured-wizard fields, with a fixed name, label, description and required
 * flag, plus a changeable value, visibility and read-only state. Derived rows may override
 * validity.
 */
using ReactiveUI;

namespace Evrizo.App.ViewModels.Wizard;

/// <summary>
/// Structured-wizard UI row: a plain label, the field's literal value, and its visibility.
/// </summary>
public abstract class WizardFieldViewModel : ReactiveObject
{
	private string _value;
	private bool _isVisible = true;
	private bool _isReadOnly;

	protected WizardFieldViewModel(string name, string label, string description, bool required, string value)
	{
		Name = name;
		// A blank or whitespace label falls back to the name, so label "  " with name "host" shows
		// "host".
		Label = string.IsNullOrWhiteSpace(label) ? name : label;
		Description = description;
		Required = required;
		_value = value;
	}

	public string Name { get; }

	public string Label { get; }

	public string Description { get; }

	public bool Required { get; }

	public string Value
	{
		get => _value;
		set
		{
			this.RaiseAndSetIfChanged(ref _value, value);
			// IsValid is computed from Value, so bound validation refreshes only because this
			// event is raised here.
			this.RaisePropertyChanged(nameof(IsValid));
		}
	}

	public bool IsVisible
	{
		get => _isVisible;
		set => this.RaiseAndSetIfChanged(ref _isVisible, value);
	}

	public bool IsReadOnly
	{
		get => _isReadOnly;
		set => this.RaiseAndSetIfChanged(ref _isReadOnly, value);
	}

	/// <summary>A required field must carry a value.</summary>
	public virtual bool IsValid => !Required || !string.IsNullOrEmpty(Value);
}
