/*
 * At start, adds a new depth-of-field setting to the volume's profile and enables it. It also
 * marks the focus distance as overridden so that the volume applies that value.
 */
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

public class PostProcessing : MonoBehaviour
{
    public PostProcessVolume postProcessVolume;
    public DepthOfField depthOfField;
    public Bloom bloom;

    void Start()
    {
        // 创建Depth of Field效果设置实例
        depthOfField = new DepthOfField();
        postProcessVolume.profile.AddSettings(depthOfField);

        // 启用覆盖焦点位置
        depthOfField.focusDistance.overrideState = true;
        depthOfField.enabled.value = true;
    }

    void Update()
    {
    }
}
