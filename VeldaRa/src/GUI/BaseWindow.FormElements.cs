/*
 * Builds UI Toolkit form controls for the editor windows: labels, buttons, text fields and
 * dropdowns, each with optional space-separated USS classes and a list of callbacks. The label,
 * button and text field builders return their element for the caller to place, for instance
 * through CreateFormFieldIn. The dropdown builders add their field to the given container
 * themselves. SetBackgroundImage sets the background of this window's root.
 */
using System;
using System.Collections.Generic;
using UnityEditor;
using UnityEditor.UIElements;
using UnityEngine;
using UnityEngine.UIElements;

namespace VeldaRa.GUI {

    public abstract partial class BaseWindow {
        /// <summary>
        /// The label is added before the input so it appears first; a null label or input is
        /// skipped.
        /// </summary>
        protected virtual void CreateFormFieldIn(VisualElement p_container, Label p_label, VisualElement p_input) {
            if (p_label != null)
                p_container.Add(p_label);
            if (p_input != null)
                p_container.Add(p_input);

        }

        protected virtual void ApplyClasses(VisualElement p_element, string p_classes) {
            if (p_element != null && p_classes != null) {
                // Splitting on single spaces gives empty entries for repeated spaces, so "a  b"
                // gives "a", "", "b", and the length check below drops the empty one.
                string[] l_classes = ParseClassesString(p_classes);
                foreach (string l_class in l_classes)
                    if (l_class.Length > 0)
                        p_element.AddToClassList(l_class);
            }
        }

        /// <summary>
        /// Split the class when we have a whitespace
        /// </summary>
        /// <param name="p_input">The string classes</param>
        /// <returns>All classes</returns>
        private string[] ParseClassesString(string p_input) {
            return p_input.Split(' ');
        }

        private void SetBackgroundImage(string p_path) {
            // A null path, or an asset that does not load as a Texture2D, leaves the current
            // background unchanged.
            if (p_path != null) {
                Texture2D l_background = AssetDatabase.LoadAssetAtPath<Texture2D>(p_path);
                if (l_background != null)
                    Root.style.backgroundImage = l_background;
            }
        }

        /// <summary>
        /// Contructor for template
        /// </summary>
        protected virtual Label CreateLabel(string p_text, string p_classes) {
            Label l_result = new Label(p_text);
            if (p_classes != null)
                ApplyClasses(l_result, p_classes);

            return l_result;
        }

        protected virtual VisualElement CreateButton(string p_text, string p_classes, List<Action> p_onclickActions) {
            Button l_result = new Button();

            if (p_text != null)
                l_result.text = p_text;
            if (p_classes != null)
                ApplyClasses(l_result, p_classes);
            // Count is read without a null check, so callers must pass a list, even an empty one.
            if (p_onclickActions.Count > 0)
                foreach (var l_action in p_onclickActions)
                    l_result.clickable.clicked += l_action;

            return l_result;
        }

        protected virtual TextField CreateTextField(string p_content, string p_classes, List<Action> p_valueChangedActions) {

            TextField l_result = new TextField();
            if (p_content != null)
                l_result.value = p_content;
            if (p_classes != null)
                ApplyClasses(l_result, p_classes);
            // The list must not be null. Null entries are skipped, and each action is wrapped so
            // that it ignores the change event's values.
            if (p_valueChangedActions.Count > 0)
                foreach (var l_curr in p_valueChangedActions)
                    if (l_curr != null)
                        l_result.RegisterValueChangedCallback(_ => { l_curr(); });

            return l_result;
        }

        protected virtual void CreateDropdownFieldIn<T>(VisualElement p_container, List<T> p_choices, int p_defaultIndex, string p_classes, List<Action> p_valueChangedActions) where T : class {
            // p_defaultIndex selects the initially shown entry of p_choices.
            PopupField<T> l_result = new PopupField<T>(p_choices, p_defaultIndex);
            // With no container given, the dropdown is added straight to the window root.
            p_container = p_container ?? Root;
            if (p_classes != null)
                ApplyClasses(l_result, p_classes);
            if (p_valueChangedActions != null && p_valueChangedActions.Count > 0)
                foreach (var l_curr in p_valueChangedActions)
                    if (l_curr != null)
                        l_result.RegisterValueChangedCallback<T>(_ => { l_curr(); });

            p_container.Add(l_result);
        }

        protected virtual void CreateDropdownEnumFieldIn(VisualElement p_container, Enum p_defaultValue, string p_classes, List<Action> p_valueChangedActions) {
            // The field's enum type and its first shown value both come from p_defaultValue.
            EnumField l_result = new EnumField(p_defaultValue);
            p_container = p_container ?? Root;
            if (p_classes != null)
                ApplyClasses(l_result, p_classes);
            if (p_valueChangedActions != null && p_valueChangedActions.Count > 0)
                foreach (var l_curr in p_valueChangedActions)
                    if (l_curr != null)
                        l_result.RegisterValueChangedCallback(_ => { l_curr(); });

            p_container.Add(l_result);
        }
    }
}
