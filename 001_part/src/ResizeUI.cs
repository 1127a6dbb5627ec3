/*
 * Cycles a public chat panel through three size presets each time the resize button handler runs.
 * Start caches the RectTransform of each assigned UI element and resets the counter. The handler
 * then advances the counter and rewrites the button label and the background and close button
 * layout. The cached transforms must exist before any click, so Start has to have run first.
 */
using UnityEngine;
using UnityEngine.UI;

public class ResizeUI : MonoBehaviour
{   
    public Button publicChatResizeBtn;
    public Text publicChatResizeBtnText;
    RectTransform publicChatResizeBtnRT;

    public Image publicChatBackgroundImg;
    RectTransform publicChatBackgroundImgRT;

    public Button publicChatCloseBtn;
    RectTransform publicChatCloseBtnRT;

    public ScrollRect publicChatSV;
    RectTransform publicChatSVRT;

    public InputField publicChatInF;
    RectTransform publicChatInFRT;

    public Button publicChatSendBtn;
    RectTransform publicChatSendBtnRT;

    public Text publicChatSendShortCutText;
    RectTransform publicChatSendShortCutTextRT;

    /// <summary>
    /// Click counter whose value modulo 3 picks the preset; Start overwrites any value set in the
    /// Inspector.
    /// </summary>
    public int sizeCount;
    // Start is called before the first frame update
    void Start()
    {
        publicChatResizeBtnText.fontSize = 20;
        // Starting at 1, clicks step the counter 2, 3, 4…, so the labels run L, S, M, then repeat.
        sizeCount = 1;

        publicChatResizeBtnRT = publicChatResizeBtn.GetComponent<RectTransform>();
        publicChatBackgroundImgRT = publicChatBackgroundImg.GetComponent<RectTransform>();
        publicChatCloseBtnRT = publicChatCloseBtn.GetComponent<RectTransform>();
        publicChatSVRT = publicChatSV.GetComponent<RectTransform>();
        publicChatInFRT = publicChatInF.GetComponent<RectTransform>();
        publicChatSendBtnRT = publicChatSendBtn.GetComponent<RectTransform>();
        publicChatSendShortCutTextRT = publicChatSendShortCutText.GetComponent<RectTransform>();

        Debug.Log(publicChatInF.placeholder.GetComponent<Text>().text);
        Debug.Log(publicChatCloseBtnRT.sizeDelta.x);
    }

    public void OnPublicChatResizeBtn()
    {
        // Incrementing before the switch means the first click lands on 2 % 3 = 2, the "L" preset.
        sizeCount += 1;
        switch (sizeCount % 3)
        {
            case 0:
                publicChatResizeBtnText.text = "S";
                publicChatResizeBtnRT.anchoredPosition = new Vector2(160f, 188f);
                publicChatResizeBtnRT.sizeDelta = new Vector2(24f, 24f);

                // The preset sizes are 0.8, 1.0 and 1.2 times the "M" values, for example 560 ×
                // 0.8 = 448. In each preset the background's x stays at half its width, for
                // example 448 / 2 = 224.
                publicChatBackgroundImgRT.anchoredPosition = new Vector2(224f, 0f);
                publicChatBackgroundImgRT.sizeDelta = new Vector2(448f, 396f);

                // The close button's offset and size scale by the same factors, for example −8 ×
                // 0.8 = −6.4.
                publicChatCloseBtnRT.anchoredPosition = new Vector2(-6.4f, -12.8f);
                publicChatCloseBtnRT.sizeDelta = new Vector2(22.4f, 22.4f);
                break;
            case 1:
                publicChatResizeBtnText.text = "M";
                publicChatBackgroundImgRT.anchoredPosition = new Vector2(280f, 0f);
                publicChatBackgroundImgRT.sizeDelta = new Vector2(560f, 495f);

                publicChatCloseBtnRT.anchoredPosition = new Vector2(-8f, -16f);
                publicChatCloseBtnRT.sizeDelta = new Vector2(28f, 28f);
                break;
            case 2:
                publicChatResizeBtnText.text = "L";
                publicChatBackgroundImgRT.anchoredPosition = new Vector2(336f, 0f);
                publicChatBackgroundImgRT.sizeDelta = new Vector2(672f, 594f);

                publicChatCloseBtnRT.anchoredPosition = new Vector2(-9.6f, -19.2f);
                publicChatCloseBtnRT.sizeDelta = new Vector2(33.6f, 33.6f);
                break;
        }
    }
}
