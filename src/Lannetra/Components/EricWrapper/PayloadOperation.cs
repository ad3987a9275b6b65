namespace Lannetra.Components.EricWrapper
{
	/// <summary>
	/// What ERiC does with a payload: check and send it, only check it, or check it and print a
	/// preview.
	/// </summary>
	public enum PayloadOperation
	{
		Transmit,
		CheckPlausibilities,
		CreatePreview
	}
}
