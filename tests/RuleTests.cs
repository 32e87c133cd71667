/*
 * Two fixtures test UI rules. One builds a Clickable2 button on the main menu over a black image
 * and counts its selections; the other makes cursor requests under distinct owner objects and
 * reads Unity's Cursor state.
 */
using FishNet;
using Host;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class Clickable2Tests
{
    readonly Clickable2 button;
    readonly Image image;
    int selected;

    public Clickable2Tests()
    {
        Game.Start();
        var parent = Object.FindObjectOfType<MainMenu>().contentMain.transform;
        // The mouse commands in the tests hover at (1500, 900) to be inside this rect and at (100,
        // 100) to be outside it.
        var rt = Scenes.Rect("Toggle", parent, Vector2.zero, new Vector2(1500, 900), new Vector2(200, 60), typeof(Image));
        image = rt.GetComponent<Image>();
        // Black with a white clicked colour, so the red channel alone shows the tint: 0.5 is
        // halfway.
        image.color = Color.black;
        button = rt.gameObject.AddComponent<Clickable2>();
        button.colorClicked = Color.white;
        button.onSelect = _ => selected++;
        Play.Run("frames 2");
    }

    [Fact]
    public void Hover_tints_up_to_halfway_and_fades_when_the_pointer_leaves()
    {
        Play.Run("mouse 1500 900", "frames 30");
        Assert.Equal(0.5f, image.color.r, 3);
        Play.Run("mouse 100 100", "frames 30");
        Assert.Equal(0f, image.color.r, 3);
    }

    [Fact]
    public void Click_inside_selects_and_the_clicked_state_ends_after_the_animation()
    {
        // A click outside the rect selects nothing.
        Play.Run("mouse 100 100", "click");
        Assert.Equal(0, selected);
        Play.Run("mouse 1500 900", "click");
        Assert.Equal(1, selected);
        Assert.True(button.IsClicked);
        // The clicked state ends by itself once its 20-frame animation has run.
        Play.Run("frames 20");
        Assert.False(button.IsClicked);
    }

    [Fact]
    public void Stay_clicked_holds_until_clicked_again_and_only_toggle_off_notifies()
    {
        button.stayClicked = true;
        Play.Run("mouse 1500 900", "click", "frames 30");
        Assert.True(button.IsClicked);
        // A second click keeps the stay-clicked state and does not notify, so selected stays 1.
        Play.Run("click", "frames 30");
        Assert.True(button.IsClicked);
        Assert.Equal(1, selected);
        // With toggle-off set, a click clears the state and does notify, making 2.
        button.toggleOffOnClick = true;
        Play.Run("click");
        Assert.False(button.IsClicked);
        Assert.Equal(2, selected);
        // Setting the state from code shows it but never calls onSelect.
        button.SetClicked(true);
        Play.Run("frames 1");
        Assert.True(button.IsClicked);
        Assert.Equal(2, selected);
    }
}

public class CursorManagerTests
{
    public CursorManagerTests()
    {
        Game.Start();
        Play.Run("frames 1");
        Play.Click("Host");
    }

    [Fact]
    public void Lock_mode_is_locked_without_requestors_and_confined_wins_over_free()
    {
        // Requests are keyed by owner, so two objects stand for two requestors.
        object menu = new object(), tool = new object();
        CursorManager.SetCursorRequested(menu, true, false);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        CursorManager.SetCursorRequested(tool, true, true);
        // The third argument asks for confinement, and it wins over the free request made by the
        // other owner.
        Assert.Equal(CursorLockMode.Confined, Cursor.lockState);
        CursorManager.SetCursorRequested(menu, false, false);
        // Withdrawing and renewing the free request does not lift the confinement.
        CursorManager.SetCursorRequested(menu, true, false);
        Assert.Equal(CursorLockMode.Confined, Cursor.lockState);
        CursorManager.SetCursorRequested(tool, false, true);
        CursorManager.SetCursorRequested(menu, false, false);
        // With every request withdrawn, the cursor locks and the mouse counts as unavailable.
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(CursorManager.MouseAvailable);
    }

    [Fact]
    public void The_reticle_is_drawn_by_the_decorator_not_the_hardware_cursor()
    {
        // The reticle texture turns on the decorator and leaves the hardware cursor without a
        // texture; any other texture goes to the hardware cursor and turns the decorator off.
        CursorManager.SetCursorRequested(this, true, false, (Texture2D)CursorManager.instance.reticleTexture);
        Assert.True(CursorManager.instance.cursorDecorator.enabled);
        Assert.Null(Cursor.texture);
        var arrow = new Texture2D(16, 16);
        CursorManager.SetCursorRequested(this, true, false, arrow);
        Assert.False(CursorManager.instance.cursorDecorator.enabled);
        Assert.Same(arrow, Cursor.texture);
    }
}
