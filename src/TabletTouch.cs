namespace SkyGuard;

/// <summary>
/// The cab tablet's buttons under the fingertips: which one each hand hovers and which one a touch presses.
/// </summary>
internal sealed class TabletTouch
{
	// Reach plus this is close enough to show the hovered button.
	private const float HoverDepth = 0.08f;
	// A finger further behind the quad than this is not on it.
	private const float Behind = 0.02f;
	private const float Lockout = 0.25f;

	// Row 0 is drawn at the top.
	public static readonly string[][] Grid =
	[
		["HEAD", "HIGH", "BEACON", "HAZARD", "CAB", "HORN"],
		["C.FRONT", "C.REAR", "C.LEFT", "C.RIGHT", "C.TOP", ""],
		["C.A", "C.B", "LEFT", "RIGHT", "", ""],
		["RADAR", "MANUAL", "FOLLOW", "PARK", "DEPLOY", "STOW"],
	];

	public readonly string[] Hover = ["", ""];
	private readonly bool[] _down = new bool[2];
	private float _until;

	// The cells of the 540×300 canvas: 90×65, counted down from y 260, each button inset by 5.
	private static string ButtonAt(float x, float y)
	{
		if (x < 0f || x >= 540f || y < 0f || y >= 260f) return "";
		int col = (int)(x / 90f);
		int row = (int)((260f - y) / 65f);
		float cx = x - col * 90f;
		float cy = y - (260 - (row + 1) * 65);
		return cx < 5f || cx > 85f || cy < 5f || cy > 60f ? "" : Grid[row][col];
	}

	public string Step(int hand, float u, float v, float depth, float reach, float now)
	{
		string under = ButtonAt(u * 540f, v * 300f);
		Hover[hand] = depth > -Behind && depth < reach + HoverDepth ? under : "";
		if (depth <= -Behind || depth > reach)
		{
			_down[hand] = false;
			return "";
		}
		// One touch presses once: the finger must draw back before it counts again. A touch during the lockout
		// still presses once the lockout is over.
		if (_down[hand] || now < _until) return "";
		_down[hand] = true;
		if (under == "") return "";
		_until = now + Lockout;
		return under;
	}
}
