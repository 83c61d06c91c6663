namespace MeldeRen.App.Dialogs;

/// <summary>
/// Value equality covers all three strings, so two drafts with the same name, folder and extensions
/// compare equal even if created separately.
/// </summary>
public sealed record CategoryDraft
{
	private readonly string _name;
	private readonly string _folder;
	private readonly string _extensions;

	public CategoryDraft(string Name, string Folder, string Extensions)
	{
		_name = Name;
		_folder = Folder;
		_extensions = Extensions;
	}

	public string Name
	{
		get => _name;
		init => _name = value;
	}

	public string Folder
	{
		get => _folder;
		init => _folder = value;
	}

	public string Extensions
	{
		get => _extensions;
		init => _extensions = value;
	}

	/// <summary>
	/// The out parameter order Name, Folder, Extensions fixes positional deconstruction order.
	/// </summary>
	public void Deconstruct(out string Name, out string Folder, out string Extensions)
	{
		Name = this.Name;
		Folder = this.Folder;
		Extensions = this.Extensions;
	}
}
