using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class TouchTests
{
    // The main camera at z = -10 looks along +z: the screen centre's ray hits a unit cube at the origin.
    static readonly Vector2 Centre = new Vector2(960, 540), Aside = new Vector2(100, 100);

    static GameObject Scene(string cubeTag)
    {
        Player.Reset();
        Input.SetTouches();
        var cam = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
        cam.transform.position = new Vector3(0, 0, -10);
        return new GameObject("Cube", typeof(Collider)) { tag = cubeTag };
    }

    static void Touch(Vector2 at, TouchPhase phase, int frames = 1)
    {
        Input.SetTouches(new Touch { fingerId = 3, position = at, phase = phase });
        for (int i = 0; i < frames; i++) Player.Frame();
    }

    static Image UiImage(string name, Vector2 at)
    {
        var image = new GameObject(name, typeof(RectTransform)).AddComponent<Image>();
        image.rectTransform.anchoredPosition = at;
        image.rectTransform.sizeDelta = new Vector2(50, 50);
        return image;
    }

    // iOSInputTest highlights the image held long enough, resets the images when a touch begins
    // off them or is cancelled off the active one, and a tap on the magnifying button turns it.
    [Fact]
    public void InputTestHighlightsResetsAndTurns()
    {
        var cube = Scene("RoomArtworkItemMagnifyingButton");
        var a = UiImage("A", new Vector2(300, 300));
        var b = UiImage("B", new Vector2(600, 300));
        var input = new GameObject("Input").AddComponent<iOSInputTest>();
        input.longPressImages = new System.Collections.Generic.List<Image> { a, b };
        b.color = Color.red;
        Touch(new Vector2(310, 290), TouchPhase.Began);
        Touch(new Vector2(310, 290), TouchPhase.Stationary, 0);
        Assert.True(Player.RunUntil(() => input.activeImage == a, 2f));
        Assert.Equal(Color.blue, a.color);
        Assert.Equal(Color.white, b.color);
        Touch(Aside, TouchPhase.Began);
        Assert.Null(input.activeImage);
        Assert.Equal(Color.white, a.color);
        Touch(new Vector2(600, 300), TouchPhase.Began);
        Touch(new Vector2(600, 300), TouchPhase.Stationary, 0);
        Assert.True(Player.RunUntil(() => input.activeImage == b, 2f));
        Touch(new Vector2(600, 300), TouchPhase.Canceled);                                   // on the active one: kept
        Assert.Same(b, input.activeImage);
        Touch(Aside, TouchPhase.Canceled);
        Assert.Null(input.activeImage);
        Touch(Centre, TouchPhase.Ended);
        Assert.Equal(15f, cube.transform.eulerAngles.y, 3);
    }

    // iOSRaycastHelper_1 reports taps and one long press on hits, the release after a long press
    // only on a CanTrigger collider, and skips touches over the UI.
    [Fact]
    public void RaycastHelper1ReportsTapLongPressAndRelease()
    {
        var cube = Scene("CanTrigger");
        var helper = new GameObject("Helper").AddComponent<iOSRaycastHelper_1>();
        helper.mainCamera = Camera.main;
        helper.raycastLayer = ~0;
        helper.longPressDuration = 0.05f;
        Touch(Centre, TouchPhase.Began);
        Touch(Centre, TouchPhase.Ended);
        Assert.Contains("[Tap] Hit: Cube, Tag: CanTrigger", Debug.Lines);
        Assert.Equal("CanTrigger", iOSRaycastHelper_1.GetLastHitTag());
        Touch(Centre, TouchPhase.Began);
        Touch(Centre, TouchPhase.Stationary, 0);
        Assert.True(Player.RunUntil(() => Debug.Lines.Contains("[LongPress] Hit: Cube, Tag: CanTrigger"), 2f));
        Touch(Centre, TouchPhase.Moved, 3);
        Touch(Centre, TouchPhase.Ended);
        Assert.Single(Debug.Lines, l => l.StartsWith("[LongPress]"));
        Assert.Single(Debug.Lines, l => l.StartsWith("[ReleaseAfterLongPress] Hit: Cube"));
        cube.tag = "Other";                                                                  // not CanTrigger: no release
        Touch(Centre, TouchPhase.Began);
        Touch(Centre, TouchPhase.Stationary, 0);
        Assert.True(Player.RunUntil(() => Debug.Lines.Contains("[LongPress] Hit: Cube, Tag: Other"), 2f));
        Touch(Centre, TouchPhase.Ended);
        Assert.Single(Debug.Lines, l => l.StartsWith("[ReleaseAfterLongPress]"));

        new GameObject("EventSystem").AddComponent<EventSystem>();
        UiImage("Panel", Centre);
        Touch(Centre, TouchPhase.Began);
        Touch(Centre, TouchPhase.Ended);
        Assert.Single(Debug.Lines, l => l.StartsWith("[Tap]"));
    }

    // iOSRaycastHelper_2 caches what a touch's start hits, and nothing on a miss.
    [Fact]
    public void RaycastHelper2CachesTheHitOfATouchStart()
    {
        Scene("Artwork");
        var helper = new GameObject("Helper").AddComponent<iOSRaycastHelper_2>();
        Touch(Centre, TouchPhase.Began);
        Assert.True(helper.TryGetRaycastHit(out var hit));
        Assert.Equal(("Artwork", "Cube"), (hit.tag, hit.name));
        Assert.Equal(new Vector3(0, 0, -0.5f), hit.worldPoint);
        Touch(Aside, TouchPhase.Began);
        Assert.False(helper.TryGetRaycastHit(out hit));
    }
}
