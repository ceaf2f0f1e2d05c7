/*
 * Holds the last GUI error code and message. ReportMissingButton records code 16 with the button
 * id, and Take returns both and then clears them.
 */
namespace DarkSun.Core.Frontend;

public sealed class GuiErrorState
{
	public const string DefaultMessage = "";
	public const int MissingControlCode = 16;

	public int Code { get; set; }
	public string Message { get; set; } = DefaultMessage;

	public void ReportMissingButton(int id)
	{
		Code = MissingControlCode;
		Message = $"BUTN {(ushort)id}";
	}

	public void Take(out int code, out string message)
	{
		code = Code;
		message = Message;
		Code = 0;
		Message = DefaultMessage;
	}
}
