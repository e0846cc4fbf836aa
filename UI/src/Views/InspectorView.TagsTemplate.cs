/*
 * Builds in code the template for one inspector tag: a panel with a clickable tag chip and an
 * inline edit box, where only one is visible at a time depending on the item's IsEditing. The chip
 * and the box read Tag, IsActive and IsEditing from their own data item. Commands and the edit
 * text come from the Tags object on the nearest ancestor UserControl's DataContext, through
 * InspectorBinding. Clicks, focus, dragging and keys are wired through behaviors and key bindings,
 * and the text box is registered by name and gets an attach handler from the root object.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Xaml.Interactions.Core;
using Avalonia.Xaml.Interactivity;
using System;
using UI.Behaviors;

namespace UI.Views
{
    public partial class InspectorView : UserControl
    {
        private partial class XamlClosure_6
        {
            public static object Build_9(IServiceProvider e)
            {
                // The context supplies the name scope and root object used at the end to register
                // and hook the text box.
                var context = CreateContext(e);

                // For example, "ClickCommand" becomes "DataContext.Tags.ClickCommand", resolved
                // from the nearest UserControl ancestor, so commands target the inspector rather
                // than the tag item.
                Binding InspectorBinding(string path)
                {
                    return new Binding("DataContext.Tags." + path)
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                        {
                            AncestorType = typeof(UserControl)
                        }
                    };
                }

                EventTriggerBehavior CreateClickTrigger(string eventName)
                {
                    var trigger = new EventTriggerBehavior();
                    trigger.EventName = eventName;
                    var action = new InvokeCommandAction();
                    action.Bind(InvokeCommandActionBase.CommandProperty, InspectorBinding("ClickCommand"));
                    // A path-less Binding passes the tag item itself, the current DataContext, as
                    // the command parameter.
                    action.Bind(InvokeCommandActionBase.CommandParameterProperty, new Binding());
                    trigger.Actions.Add(action);
                    return trigger;
                }

                KeyBinding CreateKeyBinding(string gesture, string commandPath)
                {
                    var keyBinding = new KeyBinding();
                    keyBinding.Gesture = KeyGesture.Parse(gesture);
                    keyBinding.Bind(KeyBinding.CommandProperty, InspectorBinding(commandPath));
                    return keyBinding;
                }

                var root = new Panel();

                var tagBorder = new Border();
                root.Children.Add(tagBorder);
                tagBorder.Classes.Add("TsfTag");
                // The TsfTagActive class is added while IsActive is true and removed when it turns
                // false.
                tagBorder.BindClass("TsfTagActive", new Binding("IsActive"), null);
                tagBorder.Margin = new Thickness(0, 0, 6, 6);
                tagBorder.Cursor = new Cursor(StandardCursorType.Hand);
                // The "!" negates IsEditing, so this chip and the input border below swap
                // visibility.
                tagBorder.Bind(Visual.IsVisibleProperty, new Binding("!IsEditing"));
                tagBorder.Focusable = true;

                var dragSource = new DragSourceBehavior();
                dragSource.Bind(DragSourceBehavior.DragDataProperty, new Binding("Tag"));
                Interaction.GetBehaviors(tagBorder).Add(dragSource);
                // Tapping and gaining focus both fire ClickCommand, so tabbing onto a chip acts
                // like clicking it.
                Interaction.GetBehaviors(tagBorder).Add(CreateClickTrigger("Tapped"));
                Interaction.GetBehaviors(tagBorder).Add(CreateClickTrigger("GotFocus"));

                // Delete and Backspace both run DeleteCommand while the chip has keyboard focus.
                tagBorder.KeyBindings.Add(CreateKeyBinding("Delete", "DeleteCommand"));
                tagBorder.KeyBindings.Add(CreateKeyBinding("Back", "DeleteCommand"));
                tagBorder.KeyBindings.Add(CreateKeyBinding("Escape", "CancelCommand"));

                var tagText = new TextBlock();
                tagBorder.Child = tagText;
                tagText.Classes.Add("TsfTagValue");
                tagText.Bind(TextBlock.TextProperty, new Binding("Tag"));
                tagText.TextWrapping = TextWrapping.NoWrap;

                var inputBorder = new Border();
                root.Children.Add(inputBorder);
                inputBorder.Classes.Add("TsfTag");
                inputBorder.Height = 26;
                inputBorder.Margin = new Thickness(0, 0, 8, 8);
                inputBorder.Bind(Visual.IsVisibleProperty, new Binding("IsEditing"));

                var textBox = new TextBox();
                inputBorder.Child = textBox;
                var textBinding = InspectorBinding("EditText");
                // TwoWay lets typed text flow back into EditText on the inspector.
                textBinding.Mode = BindingMode.TwoWay;
                textBox.Bind(TextBox.TextProperty, textBinding);
                textBox.Classes.Add("AddTag");
                textBox.Name = "InlineTagTextBox";
                // Registering in the name scope makes the box findable as InlineTagTextBox.
                context.AvaloniaNameScope.Register("InlineTagTextBox", textBox);
                textBox.AttachedToVisualTree += context.RootObject.InlineTagTextBox_AttachedToVisualTree;

                // Enter, comma and Escape bind to command paths without a "Command" suffix, unlike
                // the chip's bindings.
                textBox.KeyBindings.Add(CreateKeyBinding("Enter", "FinishEditingTag"));
                textBox.KeyBindings.Add(CreateKeyBinding("OemComma", "AddTag"));
                textBox.KeyBindings.Add(CreateKeyBinding("Escape", "CancelEditingTag"));

                return root;
            }
        }
    }
}
