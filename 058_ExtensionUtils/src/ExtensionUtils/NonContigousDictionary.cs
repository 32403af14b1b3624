/*
 * Spreads one logical dictionary across a fixed number of inner dictionaries and picks each key's
 * inner dictionary from its hash code. Key-based operations touch only that one bucket. Count,
 * Keys, Values and enumeration walk every bucket in order. Keys and Values return array snapshots,
 * so later changes do not show up in them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace ExtensionUtils;

public class NonContigousDictionary<TKey, TValue> : IDictionary<TKey, TValue>
{
  private readonly Dictionary<TKey, TValue>[] _dictionaries;
  private readonly int numDictionaries;

  /// <summary>
  /// numDictionaries must be positive, because GetBucket takes a remainder by it. capacity applies
  /// to each inner dictionary, not to the total.
  /// </summary>
  public NonContigousDictionary(int numDictionaries, int capacity)
  {
    this.numDictionaries = numDictionaries;
    _dictionaries = Enumerable.Range(0, numDictionaries).Select(_ => new Dictionary<TKey, TValue>(capacity)).ToArray();
  }

  public NonContigousDictionary(int numDictionaries)
  {
    this.numDictionaries = numDictionaries;
    _dictionaries = Enumerable.Range(0, numDictionaries).Select(_ => new Dictionary<TKey, TValue>()).ToArray();
  }

  public bool TryGetValue(TKey key, [MaybeNullWhen(false)] out TValue value)
  {
    return _dictionaries[GetBucket(key)].TryGetValue(key, out value);
  }

  public int Count
  {
    // Sums the bucket counts on every call, so the cost grows with the number of buckets.
    get => _dictionaries.Aggregate(0, (acc, dict) => acc + dict.Count);
  }

  public TValue this[TKey key]
  {
    get => _dictionaries[GetBucket(key)][key];
    // Writing through the indexer goes to Add, which overwrites an existing value.
    set => Add(key, value);
  }

  public bool Remove(TKey key)
  {
    return _dictionaries[GetBucket(key)].Remove(key);
  }

  public void Clear()
  {
    foreach (var dict in _dictionaries)
      dict.Clear();
  }

  private int GetBucket(TKey key)
  {
    // The double remainder maps negative hash codes into range, e.g. hash -7 with 4 buckets: -7 %
    // 4 = -3, +4 = 1, 1 % 4 = 1. A null key throws here.
    return (key.GetHashCode() % numDictionaries + numDictionaries) % numDictionaries;
  }

  public ICollection<TKey> Keys
  {
    get => _dictionaries.SelectMany(dict => dict.Keys).ToArray();
  }

  public ICollection<TValue> Values
  {
    get => _dictionaries.SelectMany(dict => dict.Values).ToArray();
  }

  public bool IsReadOnly
  {
    get => false;
  }

  public void Add(TKey key, TValue value)
  {
    // Assigns instead of calling Dictionary.Add, so a duplicate key replaces the old value instead
    // of throwing.
    _dictionaries[GetBucket(key)][key] = value;
  }

  public bool ContainsKey(TKey key)
  {
    return _dictionaries[GetBucket(key)].ContainsKey(key);
  }

  public void Add(KeyValuePair<TKey, TValue> item)
  {
    Add(item.Key, item.Value);
  }

  public bool Contains(KeyValuePair<TKey, TValue> item)
  {
    return _dictionaries[GetBucket(item.Key)].Contains(item);
  }

  public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
  {
    // Copies bucket by bucket in enumeration order. The array needs room for Count pairs starting
    // at arrayIndex.
    foreach (var pair in this)
      array[arrayIndex++] = pair;
  }

  public bool Remove(KeyValuePair<TKey, TValue> item)
  {
    return ((ICollection<KeyValuePair<TKey, TValue>>)_dictionaries[GetBucket(item.Key)]).Remove(item);
  }

  public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
  {
    return _dictionaries.SelectMany(dict => dict).GetEnumerator();
  }

  IEnumerator IEnumerable.GetEnumerator()
  {
    return GetEnumerator();
  }
}
