namespace AlnoTo.Layout;

/// <summary>
/// None is value 0, the default that TextWrapSettings starts with.
/// </summary>
public enum TextWrapMode
	{
	None,           // text flows in a rectangle, ignoring other frames
	Square,         // text wraps around the bounding box of other frames
	Tight,          // text wraps around the actual shape of the other frame
	Through,        // text can fill holes/gaps inside the shape
	OptionalJump,   // like Square but provides a "jump below" break
	BothSides,
	LeftOnly,       // wrap text around left
	RightOnly       // wrap text around right
	}
