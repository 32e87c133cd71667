/// <summary>
/// How a melee swing's progress is eased (PController_Melee.ApplyEasing).
/// </summary>
public enum SwingEasing
{
    Constant,
    EaseInOut,
    EaseOut
}
