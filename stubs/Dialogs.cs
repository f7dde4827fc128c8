// Replacement for the suite's dialog framework (Seldavex.MvvmTools): the dialog view model base class,
// its buttons, and the dialog service behind SuiteProps.Dialog that shows a view model in a WPF window.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Seldavex.MvvmTools.Collections;
using Seldavex.MvvmTools.Helpers.Interfaces;

namespace Seldavex.MvvmTools.Helpers.Interfaces
{
    public enum ButtonType
    {
        OK,
        Cancel,
        Close,
        OkCancel,
        Import,
        Export,
        Copy,
        Options,
        Settings,
        Calibrate,
        Continue,
        Help,
        Additional,
    }

    public static class ButtonTypeExtensions
    {
        public static bool IsOK(this ButtonType buttonType) => buttonType == ButtonType.OK;

        public static bool IsCancel(this ButtonType buttonType) => buttonType == ButtonType.Cancel;
    }
}

namespace Seldavex.MvvmTools.Helpers.Implementations
{
    public class DialogButton
    {
        public DialogButton(ButtonType type)
        {
            Type = type;
        }

        public ButtonType Type { get; }

        public ICommand Command { get; set; }

        public string Label { get; set; }

        public object Icon { get; set; }

        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Right;
    }

    public abstract class BaseDialogViewModel : PropertyChangeHelper
    {
        protected string m_title;
        protected object m_icon;
        protected readonly ObservableCollection<DialogButton> m_buttons = new ObservableCollection<DialogButton>();
        bool m_isShown;

        public string Title
        {
            get => m_title;
            set => SetProperty(value, ref m_title);
        }

        public object Icon
        {
            get => m_icon;
            set => SetProperty(value, ref m_icon);
        }

        public ObservableCollection<DialogButton> Buttons => m_buttons;

        /// <summary>Asked before the dialog closes with a button; false keeps it open.</summary>
        public Func<ButtonType, bool> CanClose { get; set; } = b => true;

        public virtual bool IsShown
        {
            get => m_isShown;
            set => SetProperty(value, ref m_isShown);
        }

        /// <summary>The button the dialog closed with, once it has closed.</summary>
        internal ButtonType? Result { get; private set; }

        internal event Action Closed;

        /// <summary>Adds a button; OkCancel adds an OK and a Cancel button and returns the Cancel button.</summary>
        public DialogButton AddButton(ButtonType type, ICommand command = null, string label = null)
        {
            if (type == ButtonType.OkCancel)
            {
                AddButton(ButtonType.OK, command, label);
                type = ButtonType.Cancel;
            }
            var button = new DialogButton(type) { Command = command, Label = label };
            m_buttons.Add(button);
            return button;
        }

        public virtual void Close(ButtonType buttonType = ButtonType.Close)
        {
            if (!CanClose(buttonType))
                return;
            if (buttonType.IsCancel())
                OnCancel();
            Result = TranslateButtonType(buttonType);
            Closed?.Invoke();
        }

        protected internal virtual ButtonType TranslateButtonType(ButtonType buttonType) => buttonType;

        protected internal virtual bool OnInitDialog() => true;

        protected internal virtual void Activate()
        {
        }

        protected internal virtual void Deactivate()
        {
        }

        protected internal virtual void OnCancel()
        {
        }

        protected internal abstract FrameworkElement GenerateView();
    }

    /// <summary>Shows a dialog view model in a modal window with its view and buttons and drives its life cycle.</summary>
    public class DialogService
    {
        public ButtonType ShowDialog(BaseDialogViewModel viewModel)
        {
            if (!viewModel.OnInitDialog())
                return ButtonType.Cancel;

            viewModel.IsShown = true;
            viewModel.Activate();
            var view = viewModel.GenerateView();
            view.DataContext ??= viewModel;
            var buttonBar = new Grid { Margin = new Thickness(8) };
            foreach (var alignment in new[] { HorizontalAlignment.Left, HorizontalAlignment.Center, HorizontalAlignment.Right })
            {
                var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = alignment };
                foreach (var dialogButton in viewModel.Buttons)
                {
                    if (dialogButton.HorizontalAlignment != alignment)
                        continue;
                    var button = new Button { Content = dialogButton.Label ?? dialogButton.Type.ToString(), MinWidth = 80, Margin = new Thickness(4, 0, 4, 0) };
                    if (dialogButton.Command != null)
                        button.Command = dialogButton.Command;
                    else
                        button.Click += (s, e) => viewModel.Close(dialogButton.Type);
                    panel.Children.Add(button);
                }
                buttonBar.Children.Add(panel);
            }
            var content = new DockPanel();
            DockPanel.SetDock(buttonBar, Dock.Bottom);
            content.Children.Add(buttonBar);
            content.Children.Add(view);

            var window = new Window
            {
                Title = viewModel.Title,
                Content = content,
                SizeToContent = SizeToContent.WidthAndHeight,
                Owner = Application.Current?.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            var closing = false;
            viewModel.Closed += () =>
            {
                closing = true;
                window.Close();
            };
            window.Closing += (s, e) =>
            {
                if (closing)
                    return;
                e.Cancel = true;
                window.Dispatcher.BeginInvoke(() => viewModel.Close(ButtonType.Cancel));
            };

            window.ShowDialog();
            viewModel.Deactivate();
            viewModel.IsShown = false;
            return viewModel.Result ?? ButtonType.Cancel;
        }
    }
}
