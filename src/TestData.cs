/*
 * Plain holder pairing an elapsed time with an event time, both set at construction.
 */
using UnityEngine;

public class TestData
{
    public float elapsedTime;
    public float eventTime;
    public TestData(float newElapsedTime, float newEventTime)
    {
        elapsedTime = newElapsedTime; eventTime = newEventTime;
    }
}
