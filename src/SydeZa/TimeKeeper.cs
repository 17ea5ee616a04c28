/*
 * Keeps a scene's playback clock. When an AudioSource is on the same object, the audio position
 * drives the time; otherwise time advances by frame delta × play speed and wraps or stops at the
 * end. With label jumping on, the current label's frame gives the start and the next label's frame
 * gives the end. Seeking, speed, looping and pausing are passed through to the audio source when
 * present. Whenever the clock wraps or is reset, every CharacterBehaviour in the scene is sent
 * StopAMonentPhysics.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SydeZa
{
    public class TimeLineLabel
    {
        #region public

        // ラベル名
        public string Name;
        // ラベルが座しているフレーム
        public float Frame;

        public TimeLineLabel(string name, float frame)
        {
            Name = name;
            Frame = frame;
        }

        #endregion
    }


	public class TimeKeeper : MonoBehaviour
	{
		#region public

		/// <summary>
		/// Converts label frames to seconds; the *Frame60 properties use a fixed 60 and ignore this
		/// value.
		/// </summary>
		public float FrameRate = 60f;

		#endregion


        #region private

        // ラベルタイミング有効
        bool labelJumpEnable = false;

        // ラベルのリスト
        List<TimeLineLabel> labels = new List<TimeLineLabel>();

        // 現在選択しているラベル
        TimeLineLabel currentLabel = null;

        /// <summary>
        /// In seconds, on the same scale as StartTime and EndTime.
        /// </summary>
        float currentTime;

        float startTime;
        /// <summary>
        /// Default end of 100 seconds, used while labels do not supply one.
        /// </summary>
        float endTime = 100.0f;

        float playSpeed = 1f;

        bool loopFlag = true;

	    bool isPause;
        public bool isFirstPlayed;
        /// <summary>
        /// Counts Update calls since startup or the last OnApplicationPause. With audio present,
        /// stopped audio counts as finished only after more than 10 such frames.
        /// </summary>
        int pauseAfterFrame = 0;

		#endregion


        #region プロパティ

        // ラベルタイミング有効
        public bool LabelJumpEnable
        {
            get
            {
                return this.labelJumpEnable;
            }
            set
            {
                this.labelJumpEnable = value;
            }
        }

        // ラベルのリスト
        public List<TimeLineLabel> Labels
        {
            get
            {
                return this.labels;
            }
        }

        // 現在選択しているラベル
        public TimeLineLabel CurrentLabel
        {
            get
            {
                return this.currentLabel;
            }
            set
            {
                this.currentLabel = value;
                // With jumping on, choosing a label seeks to it. For example, frame 120 at
                // FrameRate 60 seeks to 2 s.
                if ((this.labelJumpEnable == true) && (this.currentLabel != null))
                {
                    // フレームを再生レートで割って時間にして
                    // ラベルタイミングに設定
                    this.CurrentTime = this.currentLabel.Frame / this.FrameRate;
                }
            }
        }

		public float CurrentTime
        {
            get
            {
            	return currentTime;
            }
            // Seeking also moves the audio so the two stay in step; audio time counts from
            // StartTime, as Update reads it.
            set
            {
            	currentTime = value;
                
                AudioSource audioSource = GetComponent<AudioSource>();
                if (audioSource != null)
                {
                	audioSource.time = currentTime - StartTime;
                }
            }
        }
        public float CurrentFrame60
        {
            get
            {
            	// Always scaled by 60, whatever FrameRate holds.
            	return currentTime * 60f;
            }
        }
        public float StartTime
        {
            get
            {
                // While a label is current, the stored startTime is kept but ignored.
                if ((this.labelJumpEnable == true) && (this.currentLabel != null))
                {
                    // ラベルにジャンプするモードの場合
                    // ラベルタイミングの時間を返す
                    return this.currentLabel.Frame / this.FrameRate;
                }
                else
                {
                	return startTime;
                }
            }
            set
            {
            	startTime = value;
            }
        }
        public float StartFrame60
        {
            get
            {
            	return StartTime * 60f;
            }
            set
            {
            	StartTime = value / 60f;
            }
        }
        public float EndTime
        {
            get
            {
                // With jumping on, returns the time of the label after the current one. If the
                // current label is last or not in the list, it falls through to endTime. With no
                // current label, it returns the first label's time, so the range runs from
                // startTime to that label.
                if (this.labelJumpEnable == true)
                {
                    if (this.currentLabel != null)
                    {
                        // 現在のラベルが living/for_K_A_V1_000_001.01_M
                        // リストがこんな順番だったとする
                        // living/for_K_A_V1_000_001.01_L
                        // living/for_K_A_V1_000_001.01_M
                        // living/for_K_A_V1_000_001.02_L
                        // living/for_K_A_V1_000_001.02_M
                        // 現在のラベルの次のラベル living/for_K_A_V1_000_001.02_L
                        // の時間を返す
                        for (int i = 0; i < this.labels.Count; ++i)
                        {
                            // Compares by reference, so the current label has to be the same
                            // object stored in Labels.
                            if (this.labels[i] == this.currentLabel)
                            {
                                // 次のラベル参照は、範囲外を見ると
                                // 都合が悪いのでチェックをいれる
                                if ((i + 1) < this.labels.Count)
                                {
                                    return this.labels[i + 1].Frame / this.FrameRate;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (this.labels.Count > 0)
                        {
                            // 現在のラベルが無い場合は、リストの先頭
                            // ラベルの frame を返す
                            return this.labels[0].Frame / this.FrameRate;
                        }
                    }
                }
           		return endTime;
            }
            set
            {
            	endTime = value;
            }
        }
        public float EndFrame60
        {
            get
            {
            	return EndTime * 60f;
            }
            set
            {
            	EndTime = value / 60f;
            }
        }
        public float TimeLength
        {
            get
            {
            	// Also the wrap length for looping in Update.
            	return EndTime - StartTime;
            }
        }
        public float PlaySpeed
        {
            get
            {
                return playSpeed;
            }
            set
            {
            	// Speed and audio pitch change together. A negative speed runs the audio-less
            	// clock backwards.
            	playSpeed = value;
                AudioSource audioSource = GetComponent<AudioSource>();
                if (audioSource != null)
                {
                	audioSource.pitch = value;
                }
            }
        }
        public bool IsLoop
        {
            get
            {
                // When audio is present its loop flag is the answer, but the setter still stores
                // loopFlag, which is what the audio-less path in Update reads.
                AudioSource audioSource = GetComponent<AudioSource>();
                if (audioSource != null)
                {
                	return audioSource.loop;
                }
                return loopFlag;
            }
            set
            {
                AudioSource audioSource = GetComponent<AudioSource>();
                if (audioSource != null)
                {
                	audioSource.loop = value;
                }
                loopFlag = value;
            }
        }
        public bool IsPause
        {
            get
            {
        		return isPause;
            }
            set
            {
				// Pauses the audio only if it is playing and calls Play only if it is not; the
				// flag is stored in every case.
				AudioSource audioSource = GetComponent<AudioSource>();
				if (audioSource != null)
				{
					if (audioSource.isPlaying)
					{
						if (value)
						{
							audioSource.Pause();
						}
					}
					else
					{
						if (!value)
						{
							audioSource.Play();
						}
					}
				}
        		isPause = value;
            }
        }

		#endregion
        
		/// <summary>
		/// Seeks to StartTime, which also repositions the audio, then notifies every character.
		/// </summary>
		public void SetStartTime()
		{
			CurrentTime = StartTime;
			loopTiming();
		}

		
		/// <summary>
		/// Starts the audio first if it is idle, then clears the pause, rewinds to StartTime and
		/// notifies the characters.
		/// </summary>
		void AudioPlay()
		{
			AudioSource audioSource = GetComponent<AudioSource>();
			if (audioSource != null)
			{
				if (!audioSource.isPlaying)
				{
					audioSource.Play();
				}
			}
			IsPause = false;
			CurrentTime = StartTime;
			
			loopTiming();
		}

		void OnApplicationPause(bool pauseStatus)
		{
			// Both branches restart the frame counter.
			if (pauseStatus)
			{
				pauseAfterFrame = 0;
			}
			else
			{
				pauseAfterFrame = 0;
			}
		}

		// Use this for initialization
		void Start ()
		{
		}
		
		void loopTiming()
		{
			// Searches the whole scene on every call and sends the message by name to each
			// character found.
			CharacterBehaviour[] characterBehaviours = UnityEngine.Object.FindObjectsOfType(typeof(CharacterBehaviour)) as CharacterBehaviour[];
			if (characterBehaviours != null)
			{
				foreach (CharacterBehaviour c in characterBehaviours)
				{
					c.gameObject.SendMessage("StopAMonentPhysics");
				}
			}
		}

		void Update ()
		{
		    pauseAfterFrame++;
            AudioSource audioSource = GetComponent<AudioSource>();
            if (audioSource != null)
            {
                // While paused, the clock is left where it is.
                if (IsPause)
                {
                }
                else if (audioSource.isPlaying)
                {
                    // Audio time counts from StartTime, so it is shifted back onto the timeline. A
                    // jump backwards while playing forward, or forwards while playing in reverse,
                    // means the audio wrapped and triggers loopTiming.
                    float t = audioSource.time + StartTime;
                    if (playSpeed > 0f)
                    {
                    	if (currentTime > t)
                    	{
        					loopTiming();
                    	}
                    }
                    else
                    {
                    	if (currentTime < t)
                    	{
        					loopTiming();
                    	}
                    }
                    currentTime = t;
                }
		        else if (pauseAfterFrame > 10)
		        {
		            // Audio that is neither paused nor playing after the first 10 frames is taken
		            // as finished: the clock moves to EndTime and playback pauses.
		            currentTime = EndTime;
                    IsPause = true;
		        }

                // Until audio has been seen playing once, each frame sets IsPause to false, which
                // calls Play on a stopped source.
                if (!isFirstPlayed)
                {
                    IsPause = false;

                    if (audioSource.isPlaying)
                    {
                        isFirstPlayed = true;
                    }
                }
            }
            else if (!IsPause)
			{
				// Without audio, the clock runs on frame time scaled by speed, and stays still
				// while paused.
				currentTime += Time.deltaTime * playSpeed;
				if (loopFlag)
				{
                	if (currentTime > EndTime)
					{
        				// Wraps into [StartTime, EndTime) in either direction. For example, with
        				// start 0 and end 10, time 10.3 becomes 0.3 and time -0.2 becomes 9.8.
        				currentTime = Mathf.Repeat(currentTime - StartTime, TimeLength) + StartTime;
						loopTiming();
					}
                	else if (currentTime < StartTime)
					{
        				currentTime = Mathf.Repeat(currentTime - StartTime, TimeLength) + StartTime;
						loopTiming();
					}
				}
                else if (currentTime > EndTime)
                {
                	// Without looping, running past EndTime stops the clock there and pauses.
                	currentTime = EndTime;
                	IsPause = true;
                }
            }
		}
	}
}
