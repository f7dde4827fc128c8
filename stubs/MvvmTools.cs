// Replacement for the suite's Seldavex.MvvmTools library: property change helper, observable collections,
// commands, service provider, string extensions, dB math, keyboard state and the wait cursor.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Seldavex.MvvmTools.Collections.Interfaces;

namespace Seldavex.MvvmTools.Helpers.Implementations
{
    public class PropertyChangeHelper : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected bool SetProperty<T>(T value, ref T field, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(value, field))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public static class KeyboardHelper
    {
        const ModifierKeys CtrlAltShift = ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift;

        public static bool IsCtrlDown => (Keyboard.Modifiers & ModifierKeys.Control) != 0;

        public static bool IsAltDown => (Keyboard.Modifiers & ModifierKeys.Alt) != 0;

        public static bool IsCtrlAltShiftDown => (Keyboard.Modifiers & CtrlAltShift) == CtrlAltShift;
    }

    public sealed class WaitCursor : IDisposable
    {
        readonly Cursor m_previous = Mouse.OverrideCursor;

        public WaitCursor()
        {
            Mouse.OverrideCursor = Cursors.Wait;
        }

        public void Dispose()
        {
            Mouse.OverrideCursor = m_previous;
        }
    }
}

namespace Seldavex.MvvmTools.Collections.Interfaces
{
    public interface IObservableCollection<T> : IList<T>, INotifyCollectionChanged, INotifyPropertyChanged
    {
    }
}

namespace Seldavex.MvvmTools.Collections
{
    public class ObservableCollection<T> : System.Collections.ObjectModel.ObservableCollection<T>, IObservableCollection<T>
    {
    }

    /// <summary>The items of a source that pass a filter; follows the source and filters again on <see cref="Update"/>.</summary>
    public class FilteredObservableCollection<T> : ObservableCollection<T>
    {
        readonly IObservableCollection<T> m_source;
        readonly Func<T, bool> m_filter;

        public FilteredObservableCollection(IObservableCollection<T> source, Func<T, bool> filter)
        {
            m_source = source;
            m_filter = filter;
            m_source.CollectionChanged += (s, e) => Update();
            Update();
        }

        public void Update()
        {
            Clear();
            foreach (var item in m_source.Where(m_filter))
                Add(item);
        }
    }

    /// <summary>The items of a source, each converted; follows the source.</summary>
    public class ConverterObservableCollection<TSource, T> : ObservableCollection<T>
    {
        readonly IObservableCollection<TSource> m_source;
        readonly Func<TSource, T> m_converter;

        public ConverterObservableCollection(IObservableCollection<TSource> source, Func<TSource, T> converter)
        {
            m_source = source;
            m_converter = converter;
            m_source.CollectionChanged += (s, e) => Update();
            Update();
        }

        void Update()
        {
            Clear();
            foreach (var item in m_source)
                Add(m_converter(item));
        }
    }

    /// <summary>Keeps its items in their <see cref="IComparable{T}"/> order.</summary>
    public class OrderedObservableCollection<T> : ObservableCollection<T> where T : IComparable<T>
    {
        protected override void InsertItem(int index, T item)
        {
            index = 0;
            while (index < Count && this[index].CompareTo(item) <= 0)
                index++;
            base.InsertItem(index, item);
        }
    }
}

namespace Seldavex.MvvmTools.Commands
{
    public class Command : ICommand
    {
        readonly Action m_execute;
        readonly Func<bool> m_canExecute;

        public Command(Action execute, Func<bool> canExecute = null)
        {
            m_execute = execute;
            m_canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => m_canExecute?.Invoke() ?? true;

        public void Execute(object parameter) => m_execute();
    }

    public class GenericCommand<T> : ICommand
    {
        readonly Action<T> m_execute;

        public GenericCommand(Action<T> execute)
        {
            m_execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => m_execute((T)parameter);
    }
}

namespace Seldavex.MvvmTools.Services
{
    public static class SeldavexServiceProvider
    {
        static readonly Dictionary<Type, object> m_services = new Dictionary<Type, object>();

        public static void Register<T>(T service) => m_services[typeof(T)] = service;

        public static T Resolve<T>() => m_services.TryGetValue(typeof(T), out var service)
            ? (T)service
            : throw new InvalidOperationException($"No {typeof(T).Name} is registered.");

        public static T ResolveOrDefault<T>() => m_services.TryGetValue(typeof(T), out var service) ? (T)service : default;
    }
}

namespace Seldavex.MvvmTools.Extensions
{
    public static class StringExtensions
    {
        public static bool EqualsNoCase(this string value, string other) => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
    }
}

namespace Seldavex.MvvmTools.Math
{
    public static class CommonCalc
    {
        public static double Db2Pow(double db) => System.Math.Pow(10, db / 10);

        public static double Pow2Db(double power) => 10 * System.Math.Log10(power);
    }
}
