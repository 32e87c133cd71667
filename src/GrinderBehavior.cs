/// <summary>
/// A HitBox whose damage property always returns 9999.
/// </summary>
public class GrinderBehavior : HitBox
{
    public override int damage
    {
        get
        {
            return 9999;
        }
    }
}
