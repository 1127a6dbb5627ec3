/*
 * Forwards Unity's per-object messages to delegates that other code registers at run time. Each
 * Unity message method invokes its matching field if one is set. Each AddOrRemove method adds a
 * handler to that field or removes it, choosing the field by an enum where several share the same
 * Action signature. A handler added twice runs twice, and removing one that was never added
 * changes nothing.
 */
using System;
using UnityEngine;

public class UnityOtherFuncLua : MonoBehaviour{
    /// <summary>
    /// Called from OnAnimatorIK with the layer index. Unity sends that message only for Animator
    /// layers with IK Pass enabled.
    /// </summary>
    private Action<int> onAnimatorIK;
    private Action onAnimatorMove;

    private Action<float[], int> onAudioFilterRead;
    private Action<bool> onApplicationFocus;
    private Action<bool> onApplicationPause;
    private Action onApplicationQuit;

    private Action onBeforeTransformParentChanged;
    private Action onTransformParentChanged;
    private Action onTransformChildrenChanged;
    private Action onRectTransformDimensionsChange;
    private Action onRectTransformRemoved;

    private Action onBecameInvisible;
    private Action onBecameVisible;
    private Action onCanvasGroupChanged;
    private Action onPostRender;
    private Action onPreCull;
    private Action onPreRender;
    private Action onRenderObject;
    private Action onGUI;
    private Action<RenderTexture, RenderTexture> onRenderImage;

    private void OnAnimatorIK(int layerIndex)
    {
        onAnimatorIK?.Invoke(layerIndex);
    }
    /// <summary>
    /// isAdd false removes func. The same add-or-remove rule holds for every AddOrRemove method
    /// below.
    /// </summary>
    public void AddOrRemoveAnimatorIKAction(Action<int> func, bool isAdd = true)
    {
        if(isAdd)
        onAnimatorIK += func;
        else
        onAnimatorIK -= func;
    }

    #region Animator
    private void OnAnimatorMove()
    {
        // Defining this method takes root motion over, so with no handler it is applied as before.
        if(onAnimatorMove != null)
        onAnimatorMove();
        else
        GetComponent<Animator>()?.ApplyBuiltinRootMotion();
    }
    /// <summary>
    /// Once a handler is registered, the built-in root motion fallback stops, and the handler
    /// decides how root motion is applied.
    /// </summary>
    public void AddOrRemoveAnimatorMoveAction(Action func, bool isAdd = true)
    {
        if(isAdd)
        onAnimatorMove += func;
        else
        onAnimatorMove -= func;
    }
    #endregion

    /// <summary>
    /// Unity calls this on the audio thread, not the main thread. Handlers change data in place,
    /// with samples interleaved across channels.
    /// </summary>
    private void OnAudioFilterRead(float[] data, int channels)
    {
        onAudioFilterRead?.Invoke(data, channels);
    }
    public void AddOrRemoveAudioFilterReadAction(Action<float[], int> func, bool isAdd = true)
    {
        if(isAdd)
        onAudioFilterRead += func;
        else
        onAudioFilterRead -= func;
    }

    #region Application
    /// <summary>
    /// focus is true when the application gains focus and false when it loses it.
    /// </summary>
    private void OnApplicationFocus(bool focus)
    {
        onApplicationFocus?.Invoke(focus);
    }
    public void AddOrRemoveApplicationFocusAction(Action<bool> func, bool isAdd = true)
    {
        if(isAdd)
        onApplicationFocus += func;
        else
        onApplicationFocus -= func;
    }

    /// <summary>
    /// pause is true when the application pauses and false when it resumes.
    /// </summary>
    private void OnApplicationPause(bool pause)
    {
        onApplicationPause?.Invoke(pause);
    }
    public void AddOrRemoveApplicationPauseAction(Action<bool> func, bool isAdd = true)
    {
        if(isAdd)
        onApplicationPause += func;
        else
        onApplicationPause -= func;
    }

    /// <summary>
    /// Unity sends this before the application quits.
    /// </summary>
    private void OnApplicationQuit()
    {
        onApplicationQuit?.Invoke();
    }
    public void AddOrRemoveApplicationQuitAction(Action func, bool isAdd = true)
    {
        if(isAdd)
        onApplicationQuit += func;
        else
        onApplicationQuit -= func;
    }
    #endregion

    #region ComponentUtility
    /// <summary>
    /// Chooses which of the five transform message fields AddOrRemoveTransformAction changes.
    /// </summary>
    public enum TransformFunc_Type{
        OnBeforeTransformParentChanged,
        OnTransformParentChanged,
        OnTransformChildrenChanged,
        OnRectTransformDimensionsChange,
        OnRectTransformRemoved
    }
    /// <summary>
    /// Sent before this transform's parent changes; OnTransformParentChanged follows once the
    /// change is done.
    /// </summary>
    private void OnBeforeTransformParentChanged()
    {
        onBeforeTransformParentChanged?.Invoke();
    }
    private void OnTransformParentChanged()
    {
        onTransformParentChanged?.Invoke();
    }
    private void OnTransformChildrenChanged()
    {
        onTransformChildrenChanged?.Invoke();
    }
    /// <summary>
    /// Sent when a RectTransform's size changes, so handlers can run during layout.
    /// </summary>
    private void OnRectTransformDimensionsChange()
    {
        onRectTransformDimensionsChange?.Invoke();
    }
    private void OnRectTransformRemoved()
    {
        onRectTransformRemoved?.Invoke();
    }
    /// <summary>
    /// An enum value outside the five cases matches no branch, so func is neither added nor
    /// removed.
    /// </summary>
    public void AddOrRemoveTransformAction(TransformFunc_Type transformFunc_Type, Action func, bool isAdd = true)
    {
        switch(transformFunc_Type)
        {
            case TransformFunc_Type.OnBeforeTransformParentChanged:
            if(isAdd)
            onBeforeTransformParentChanged += func;
            else
            onBeforeTransformParentChanged -= func;
            break;

            case TransformFunc_Type.OnTransformParentChanged:
            if(isAdd)
            onTransformParentChanged += func;
            else
            onTransformParentChanged -= func;
            break;

            case TransformFunc_Type.OnTransformChildrenChanged:
            if(isAdd)
            onTransformChildrenChanged += func;
            else
            onTransformChildrenChanged -= func;
            break;

            case TransformFunc_Type.OnRectTransformDimensionsChange:
            if(isAdd)
            onRectTransformDimensionsChange += func;
            else
            onRectTransformDimensionsChange -= func;
            break;

            case TransformFunc_Type.OnRectTransformRemoved:
            if(isAdd)
            onRectTransformRemoved += func;
            else
            onRectTransformRemoved -= func;
            break;
        }
    }
    #endregion

    #region CameraRenderring
    /// <summary>
    /// Chooses which of the eight rendering message fields AddOrRemoveCameraRenderingAction
    /// changes.
    /// </summary>
    public enum CameraRenderingFunc_Type{
        OnBecameInvisible,
        OnBecameVisible,
        OnCanvasGroupChanged,
        OnPostRender,
        OnPreCull,
        OnPreRender,
        OnRenderObject,
        OnGUI
    }
    /// <summary>
    /// OnBecameVisible and OnBecameInvisible fire when a renderer on this object starts or stops
    /// being seen by any camera.
    /// </summary>
    private void OnBecameInvisible()
    {
        onBecameInvisible?.Invoke();
    }
    private void OnBecameVisible()
    {
        onBecameVisible?.Invoke();
    }
    private void OnCanvasGroupChanged()
    {
        onCanvasGroupChanged?.Invoke();
    }
    /// <summary>
    /// OnPostRender, OnPreCull and OnPreRender reach scripts on a camera object in the built-in
    /// render pipeline.
    /// </summary>
    private void OnPostRender()
    {
        onPostRender?.Invoke();
    }
    private void OnPreCull()
    {
        onPreCull?.Invoke();
    }
    private void OnPreRender()
    {
        onPreRender?.Invoke();
    }
    private void OnRenderObject()
    {
        onRenderObject?.Invoke();
    }
    /// <summary>
    /// Unity can call OnGUI several times in one frame, once per GUI event, and each call runs
    /// every handler.
    /// </summary>
    private void OnGUI()
    {
        onGUI?.Invoke();
    }
    /// <summary>
    /// Values outside the eight cases leave every field unchanged.
    /// </summary>
    public void AddOrRemoveCameraRenderingAction(CameraRenderingFunc_Type cameraRenderingFunc_Type, Action func, bool isAdd = true)
    {
        switch(cameraRenderingFunc_Type){
            case CameraRenderingFunc_Type.OnBecameInvisible:
            if(isAdd)
            onBecameInvisible += func;
            else
            onBecameInvisible -= func;
            break;

            case CameraRenderingFunc_Type.OnBecameVisible:
            if(isAdd)
            onBecameVisible += func;
            else
            onBecameVisible -= func;
            break;

            case CameraRenderingFunc_Type.OnCanvasGroupChanged:
            if(isAdd)
            onCanvasGroupChanged += func;
            else
            onCanvasGroupChanged -= func;
            break;

            case CameraRenderingFunc_Type.OnPostRender:
            if(isAdd)
            onPostRender += func;
            else
            onPostRender -= func;
            break;

            case CameraRenderingFunc_Type.OnPreCull:
            if(isAdd)
            onPreCull += func;
            else
            onPreCull -= func;
            break;

            case CameraRenderingFunc_Type.OnPreRender:
            if(isAdd)
            onPreRender += func;
            else
            onPreRender -= func;
            break;

            case CameraRenderingFunc_Type.OnRenderObject:
            if(isAdd)
            onRenderObject += func;
            else
            onRenderObject -= func;
            break;

            case CameraRenderingFunc_Type.OnGUI:
            if(isAdd)
            onGUI += func;
            else
            onGUI -= func;
            break;
        }
    }
    /// <summary>
    /// Having an OnRenderImage method at all makes Unity route the camera image through it. If no
    /// handler is registered, the image is copied into destination unchanged.
    /// </summary>
    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        if(onRenderImage != null)
        onRenderImage(source, destination);
        else
        Graphics.Blit(source, destination);
    }
    /// <summary>
    /// Once a handler is registered, the default copy stops, and the handlers alone produce
    /// destination.
    /// </summary>
    public void AddOrRemoveRenderImageAction(Action<RenderTexture, RenderTexture> func, bool isAdd = true)
    {
        if(isAdd)
        onRenderImage += func;
        else
        onRenderImage -= func;
    }
    #endregion
}
