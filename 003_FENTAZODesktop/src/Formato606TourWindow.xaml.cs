/*
 * Runs a step-by-step tour over any list of Formato606TourStep. The constructor stores the steps
 * and an optional highlight callback, then shows the first step. The Back and Next buttons move an
 * index through the list, and each move refreshes the title, description, step counter and button
 * states. Each move also calls the callback with the current step's control name.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace FENTAZO_Desktop
{
    public partial class Formato606TourWindow : Window
    {
        private readonly IReadOnlyList<Formato606TourStep> _steps;
        /// <summary>
        /// May be null, in which case it is skipped. Otherwise it receives the step's
        /// TargetControlName, which is null for steps that highlight nothing.
        /// </summary>
        private readonly Action<string> _onHighlightControl;
        private int _currentIndex;

        public Formato606TourWindow(Window owner, IReadOnlyList<Formato606TourStep> steps, Action<string> onHighlightControl, string windowTitle = null)
        {
            InitializeComponent();
            Owner = owner;
            Title = windowTitle ?? "Tour - Formato 606";
            _steps = steps ?? throw new ArgumentNullException(nameof(steps));
            _onHighlightControl = onHighlightControl;
            _currentIndex = 0;
            UpdateStepContent();
        }

        /// <summary>
        /// Clamps the index into range before reading it. With seven steps, an index of 9 shows
        /// step 7 ("Paso 7 de 7") and the Next button reads "Finalizar". With no steps it returns
        /// without touching any control.
        /// </summary>
        private void UpdateStepContent()
        {
            if (_steps.Count == 0) return;
            if (_currentIndex < 0) _currentIndex = 0;
            if (_currentIndex >= _steps.Count) _currentIndex = _steps.Count - 1;

            var step = _steps[_currentIndex];
            TxtTitle.Text = step.Title;
            TxtDescription.Text = step.Description;
            TxtStepIndicator.Text = $"Paso {_currentIndex + 1} de {_steps.Count}";

            BtnAnterior.IsEnabled = _currentIndex > 0;
            BtnSiguiente.Content = (_currentIndex == _steps.Count - 1) ? "Finalizar" : "Siguiente";

            _onHighlightControl?.Invoke(step.TargetControlName);
        }

        private void BtnAnterior_Click(object sender, RoutedEventArgs e)
        {
            if (_currentIndex <= 0) return;
            _currentIndex--;
            UpdateStepContent();
        }

        /// <summary>
        /// On the last step, or when the list is empty and the index 0 is already past the last
        /// position (-1), the button closes the window instead of advancing.
        /// </summary>
        private void BtnSiguiente_Click(object sender, RoutedEventArgs e)
        {
            if (_currentIndex >= _steps.Count - 1)
            {
                Close();
                return;
            }
            _currentIndex++;
            UpdateStepContent();
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
