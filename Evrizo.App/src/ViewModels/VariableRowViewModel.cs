/*
 * An editable name/value row: setting the value notifies bound views, then passes the row's name
 * and the new value to a callback supplied by the creator.
 */
using ReactiveUI;

namespace Evrizo.App.ViewModels;

public sealed class VariableRowViewModel : ReactiveObject
{
	private readonly Action<string, string> _onValueChanged;
	private string _value;

	public VariableRowViewModel(string name, string value, Action<string, string> onValueChanged)
	{
		_onValueChanged = onValueChanged;
		Name = name;
		_value = value;
	}

	public string Name { get; }

	public string Value
	{
		get => _value;
		set
		{
			this.RaiseAndSetIfChanged(ref _value, value);
			// Runs on every set, even when the value is unchanged and no change event was raised.
			_onValueChanged(Name, value);
		}
	}
}
