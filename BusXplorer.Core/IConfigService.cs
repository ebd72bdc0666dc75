/*
 * Typed key/value settings store with default-aware reads.
 */
using System;

namespace BusXplorer.Core;

public interface IConfigService
{
	T Get<T>(string key);

	T Get<T>(string key, T defaultValue);

	T Get<T>(string key, Func<T> defaultFactory);

	void Set<T>(string key, T value);

	/// <summary>
	/// Reads with default 0, so a missing key yields 1 on the first call.
	/// </summary>
	int Increase(string key)
	{
		int value = Get(key, 0);
		Set(key, ++value);
		return value;
	}

	void Remove(string key);
}
