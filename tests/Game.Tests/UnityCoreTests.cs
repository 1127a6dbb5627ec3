/*
 * Tests for InputCheckTool's Tab cycling and text cutting, ResizeUI's size steps,
 * FindChildGameObject's search, LeanAudioStream's reads and seeks, and HttpClientPool's lending
 * limit. Tests that touch scene objects or input call Player.Reset first, because that state is
 * shared between tests. The LeanAudioStream and HttpClientPool tests use no scene objects and skip
 * the reset. UI objects come from the Ui helper, so each one carries a RectTransform from the
 * start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

// UI helpers, LeanAudioStream, HttpClientPool.
public class UnityCoreTests
{
    /// <summary>
    /// Creates a GameObject with a RectTransform, parents it without keeping world values (a null
    /// parent leaves it at the scene root), and returns the added component.
    /// </summary>
    static T Ui<T>(string name, Transform parent = null) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    [Fact]
    public void TabMovesSelectionToNextKeyAndWraps()
    {
        Player.Reset();
        Ui<EventSystem>("EventSystem");
        // Keys 0 to 2 map to three input fields; TabCutPitchOnInit is expected to select the field
        // under key 0.
        var fields = Enumerable.Range(0, 3).ToDictionary(i => i, i => Ui<InputField>("Field" + i).gameObject);
        InputCheckTool.TabCutPitchOnInit(fields);
        Assert.Same(fields[0], EventSystem.current.currentSelectedGameObject);
        // Tab stays held for every call in the loop. The finally block clears it so later tests
        // don't see a Tab press.
        Input.SetKeysDown(KeyCode.Tab);
        try
        {
            // After key 2 the selection wraps back to key 0.
            foreach (int expected in new[] { 1, 2, 0 })
            {
                InputCheckTool.TabCutPitchOn();
                Assert.Same(fields[expected], EventSystem.current.currentSelectedGameObject);
            }
        }
        finally { Input.SetKeysDown(); }
    }

    [Fact]
    public void SetTextlengthCutsThenBreaksAfterFifteen()
    {
        string nl = Environment.NewLine;
        // 26 letters with limit 20 are cut to "a" through "t", then broken after the fifteenth
        // letter. With limit 10 there is no break, and a text under the limit comes back
        // unchanged.
        Assert.Equal("abcdefghijklmno" + nl + "pqrst", InputCheckTool.SetTextlength(20, "abcdefghijklmnopqrstuvwxyz"));
        Assert.Equal("abcdefghij", InputCheckTool.SetTextlength(10, "abcdefghijklmnopqrstuvwxyz"));
        Assert.Equal("short", InputCheckTool.SetTextlength(20, "short"));
    }

    [Fact]
    public void ResizeUIStepsThroughLargeSmallMedium()
    {
        Player.Reset();
        var input = Ui<InputField>("ChatInput");
        input.placeholder = Ui<Text>("Placeholder", input.transform);
        ((Text)input.placeholder).text = "Say something";
        var resize = Ui<ResizeUI>("PublicChat");
        resize.publicChatResizeBtn = Ui<Button>("ResizeBtn");
        resize.publicChatResizeBtnText = Ui<Text>("ResizeText");
        resize.publicChatBackgroundImg = Ui<Image>("Background");
        resize.publicChatCloseBtn = Ui<Button>("CloseBtn");
        resize.publicChatSV = Ui<ScrollRect>("Messages");
        resize.publicChatInF = input;
        resize.publicChatSendBtn = Ui<Button>("SendBtn");
        resize.publicChatSendShortCutText = Ui<Text>("ShortCut");
        // One frame runs Start, which is expected to log the input field's placeholder text.
        Player.Frame();
        Assert.Contains("Say something", Debug.Lines);

        var background = (RectTransform)resize.publicChatBackgroundImg.transform;
        var close = (RectTransform)resize.publicChatCloseBtn.transform;
        // Each click steps the size, in the order L, S, M. The close button is one twentieth of
        // the width, for example 672 / 20 = 33.6, and the background sits at half its width.
        var expected = new[] { ("L", 672f, 33.6f), ("S", 448f, 22.4f), ("M", 560f, 28f) };
        foreach (var (label, width, closeSize) in expected)
        {
            resize.OnPublicChatResizeBtn();
            Assert.Equal(label, resize.publicChatResizeBtnText.text);
            Assert.Equal(width, background.sizeDelta.x, 3);
            Assert.Equal(width / 2, background.anchoredPosition.x, 3);
            Assert.Equal(closeSize, close.sizeDelta.x, 3);
        }
        // The resize button keeps a size of 24 by 24 through every step.
        Assert.Equal(new Vector2(24f, 24f), ((RectTransform)resize.publicChatResizeBtn.transform).sizeDelta);
    }

    [Fact]
    public void FindChildRecursivelyIsDepthFirst()
    {
        Player.Reset();
        var root = new GameObject("Root").transform;
        var a = new GameObject("A").transform;
        a.SetParent(root);
        var a1 = new GameObject("A1").transform;
        a1.SetParent(a);
        var deep = new GameObject("Target").transform;
        deep.SetParent(a1);
        var b = new GameObject("B").transform;
        b.SetParent(root);
        new GameObject("Target").transform.SetParent(b);

        // Depth first: A was added before B, so the Target under A/A1 is found before the one
        // under B. A direct child is also found, and a missing name gives null.
        Assert.Same(deep, FindChildGameObject.FindChildRecursively(root, "Target"));
        Assert.Same(b, FindChildGameObject.FindChildRecursively(root, "B"));
        Assert.Null(FindChildGameObject.FindChildRecursively(root, "Missing"));
    }

    [Fact]
    public void LeanAudioStreamReadsFromPositionAndSeeks()
    {
        // Ten samples 0, 0.1 ... 0.9. A read starts at the current position and moves it by the
        // buffer length, so seeking to 6 and reading 3 ends at position 9.
        var stream = new LeanAudioStream(Enumerable.Range(0, 10).Select(i => i / 10f).ToArray());
        var buffer = new float[3];
        stream.OnAudioRead(buffer);
        Assert.Equal(new[] { 0f, 0.1f, 0.2f }, buffer);
        stream.OnAudioSetPosition(6);
        stream.OnAudioRead(buffer);
        Assert.Equal(new[] { 0.6f, 0.7f, 0.8f }, buffer);
        Assert.Equal(9, stream.position);
    }

    [Fact]
    public void HttpClientPoolLendsAtMostPoolSize()
    {
        // With two clients lent out, a third request is still waiting after 200 ms. Releasing the
        // first client completes that request with the same client.
        var pool = new HttpClientPool(2);
        HttpClient first = pool.GetHttpClientAsync().Result, second = pool.GetHttpClientAsync().Result;
        Assert.NotSame(first, second);
        var waiting = pool.GetHttpClientAsync();
        Assert.False(waiting.Wait(200));
        pool.ReleaseHttpClient(first);
        Assert.True(waiting.Wait(2000));
        Assert.Same(first, waiting.Result);
        // The first client was handed on to the waiting request, so both are released before the
        // pool is disposed.
        pool.ReleaseHttpClient(second);
        pool.ReleaseHttpClient(first);
        pool.DisposePool();
    }
}
