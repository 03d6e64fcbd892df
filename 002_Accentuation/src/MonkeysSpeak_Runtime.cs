/*
 * Declares contracts only: a disposable source reports a rate and voice names, looks up labeled
 * items by key, and computes float arrays from text.
 */
using System;
using System.Collections.Generic;

namespace Accentuation;

public interface ILabeled
{
    string Label { get; }
}

public enum Mode
{
    Standard = 0,
    Alternate = 1
}

public interface IDataSource : IDisposable
{
    int SampleRate { get; }

    IReadOnlyList<string> AvailableVoices { get; }

    ILabeled Lookup(string key);

    float[] Compute(string text, ILabeled voice, float speed);
}
