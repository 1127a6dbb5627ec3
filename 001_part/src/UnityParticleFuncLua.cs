/*
 * Relays a particle system's Unity messages to handlers registered at run time. Each message
 * method invokes its delegate field if one is set, and the AddOrRemove methods attach or detach
 * handlers. Collision has its own method because its handler takes a GameObject; the other three
 * share Action and are chosen by ParticleFunc_Type.
 */
using System;
using UnityEngine;

public class UnityParticleFuncLua : MonoBehaviour
{
    private Action<GameObject> onParticleCollision;
    private Action onParticleTrigger;
    private Action onParticleSystemStopped;
    private Action onParticleUpdateJobScheduled;
    /// <summary>
    /// Needs the particle system's Collision module with Send Collision Messages enabled.
    /// </summary>
    private void OnParticleCollision(GameObject other)
    {
        onParticleCollision?.Invoke(other);
    }
    private void OnParticleTrigger()
    {
        onParticleTrigger?.Invoke();
    }
    /// <summary>
    /// Sent when the system has stopped and all its particles have died, if its Stop Action is set
    /// to Callback.
    /// </summary>
    private void OnParticleSystemStopped()
    {
        onParticleSystemStopped?.Invoke();
    }
    private void OnParticleUpdateJobScheduled()
    {
        onParticleUpdateJobScheduled?.Invoke();
    }
    public enum ParticleFunc_Type{
        OnPartilceTrigger,
        OnParticleSystemStopped,
        OnParticleUpdateJobScheduled
    }
    /// <summary>
    /// Values outside the three cases change nothing.
    /// </summary>
    public void AddOrRemoveParticleAction(ParticleFunc_Type particleFunc_Type, Action func, bool isAdd = true)
    {
        switch(particleFunc_Type)
        {
            case ParticleFunc_Type.OnPartilceTrigger:
            if(isAdd)
            onParticleTrigger += func;
            else
            onParticleTrigger -= func;
            break;

            case ParticleFunc_Type.OnParticleSystemStopped:
            if(isAdd)
            onParticleSystemStopped += func;
            else
            onParticleSystemStopped -= func;
            break;

            case ParticleFunc_Type.OnParticleUpdateJobScheduled:
            if(isAdd)
            onParticleUpdateJobScheduled += func;
            else
            onParticleUpdateJobScheduled -= func;
            break;
        }
    }

    public void AddOrRemoveParticleCollisionAction(Action<GameObject> func, bool isAdd = true)
    {
        if(isAdd)
        onParticleCollision += func;
        else
        onParticleCollision -= func;
    }
}
