using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

public class PostProcessingTests
{
    // Start adds a Depth of Field to the volume's profile, enabled and overriding the focus distance.
    [Fact]
    public void StartAddsDepthOfFieldToTheVolume()
    {
        Player.Reset();
        var go = new GameObject("PostProcess");
        var volume = go.AddComponent<PostProcessVolume>();
        var post = go.AddComponent<PostProcessing>();
        post.postProcessVolume = volume;
        Player.Frame();
        var dof = Assert.IsType<DepthOfField>(Assert.Single(volume.profile.settings));
        Assert.Same(post.depthOfField, dof);
        Assert.True(dof.focusDistance.overrideState);
        Assert.True(dof.enabled.value);
    }
}
