/*
 * Drains a UI Image's fill from 1 to 0 over a set number of seconds. StartTimer arms it and Update
 * advances it each frame. ResetTimer, which also runs on enable, or StopTimer halts it.
 */
using UnityEngine;
using UnityEngine.UI;

public class CirculatTimer : MonoBehaviour
{
    [SerializeField] private Image timerImage;
    [SerializeField] private float duration = 30f;

    private float currentTime;
    private bool _isRunning;

    private void OnEnable()
    {
        ResetTimer();
    }

    public void StartTimer(float timerDuration)
    {
        // The 0.01 floor keeps the division in Update from dividing by zero. The new length stays
        // in the field and is reused by later resets.
        duration = Mathf.Max(0.01f, timerDuration);
        currentTime = duration;
        _isRunning = true;

        if (timerImage != null)
        {
            timerImage.fillAmount = 1f;
        }
    }

    public void StopTimer()
    {
        _isRunning = false;
        // Unlike ResetTimer, this leaves the fill where it stopped.
        currentTime = duration;
    }

    public void ResetTimer()
    {
        _isRunning = false;
        currentTime = duration;

        if (timerImage != null)
        {
            timerImage.fillAmount = 1f;
        }
    }

    private void Update()
    {
        if (!_isRunning || timerImage == null)
        {
            return;
        }

        currentTime -= Time.deltaTime;
        currentTime = Mathf.Max(currentTime, 0f);
        // With duration 30, after 15 seconds the fill is 15 / 30 = 0.5.
        timerImage.fillAmount = currentTime / duration;

        if (currentTime <= 0f)
        {
            _isRunning = false;
        }
    }
}
