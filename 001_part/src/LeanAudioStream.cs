using UnityEngine;

public class LeanAudioStream 
{
	public int   position   = 0;
	public AudioClip audioClip;
    public float[] audioArr;

	public LeanAudioStream(float[] audioArr)
	{
        this.audioArr = audioArr;
	}

	// This callback is used to request somple data to be played through the parent AudioClip
	public void OnAudioRead(float[] data)
	{
		// Fills the requested buffer from audioArr, starting at position. The whole request must
		// fit inside audioArr.
		for(int c = 0; c < data.Length; c++)
		{
			data[c] = audioArr[position];
			position++;
		}
	}

	// This callback is used to request the next playback position
	public void OnAudioSetPosition(int newPosition)
	{
		// A seek sets the read index directly in samples.
		position = newPosition;
	}
}
