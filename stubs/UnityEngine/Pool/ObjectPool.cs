// Stand-in for Unity's ObjectPool<T> and IObjectPool<T> (UnityEngine.Pool): real behaviour, a stack of released objects
// reused by Get, with the create/get/release/destroy callbacks and the maxSize cap as Unity documents them.
using System;
using System.Collections.Generic;

namespace UnityEngine.Pool
{
    public interface IObjectPool<T> where T : class
    {
        int CountInactive { get; }
        T Get();
        void Release(T element);
        void Clear();
    }

    public class ObjectPool<T> : IDisposable, IObjectPool<T> where T : class
    {
        readonly Stack<T> _stack;
        readonly Func<T> _createFunc;
        readonly Action<T> _actionOnGet;
        readonly Action<T> _actionOnRelease;
        readonly Action<T> _actionOnDestroy;
        readonly int _maxSize;
        readonly bool _collectionCheck;

        public ObjectPool(Func<T> createFunc, Action<T> actionOnGet = null, Action<T> actionOnRelease = null, Action<T> actionOnDestroy = null,
            bool collectionCheck = true, int defaultCapacity = 10, int maxSize = 10000)
        {
            if (createFunc == null) throw new ArgumentNullException(nameof(createFunc));
            if (maxSize <= 0) throw new ArgumentException("Max Size must be greater than 0", nameof(maxSize));
            _stack = new Stack<T>(Math.Max(0, defaultCapacity));
            _createFunc = createFunc;
            _actionOnGet = actionOnGet;
            _actionOnRelease = actionOnRelease;
            _actionOnDestroy = actionOnDestroy;
            _maxSize = maxSize;
            _collectionCheck = collectionCheck;
        }

        /// <summary>Objects created by the pool and not destroyed by it, active or inactive.</summary>
        public int CountAll { get; private set; }
        public int CountInactive => _stack.Count;

        public T Get()
        {
            T element;
            if (_stack.Count == 0)
            {
                element = _createFunc();
                CountAll++;
            }
            else element = _stack.Pop();
            _actionOnGet?.Invoke(element);
            return element;
        }

        public void Release(T element)
        {
            if (_collectionCheck && _stack.Count > 0 && _stack.Contains(element))
                throw new InvalidOperationException("Trying to release an object that has already been released to the pool.");
            _actionOnRelease?.Invoke(element);
            if (CountInactive < _maxSize) _stack.Push(element);
            else
            {
                CountAll--;
                _actionOnDestroy?.Invoke(element);
            }
        }

        /// <summary>Destroys the inactive objects (actionOnDestroy) and forgets every object the pool made.</summary>
        public void Clear()
        {
            if (_actionOnDestroy != null)
                foreach (var element in _stack) _actionOnDestroy(element);
            _stack.Clear();
            CountAll = 0;
        }

        public void Dispose() => Clear();
    }
}
