/*
 * Shows one question of a QuestionRequest at a time and moves through them in order. Ask resets
 * _index to 0 and calls ShowCurrent, which rebuilds the frame for the question at _index. Each
 * answer goes through Record, which passes it to the request, moves _index forward and calls
 * ShowCurrent again. Once _index passes the last question, Complete hides the form, submits the
 * request if it reports IsComplete, and raises Finished. Dismiss instead calls the request's
 * Dismiss and then raises Finished. Cancel only hides the form and tells no one.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.VisualStudio.PlatformUI;

namespace VsClaudeMcp.Vsix
{
  /// <summary>
  /// The panel's form for a question Claude asks. Walks the request's questions one at a
  /// time, then submits or dismisses the request.
  /// </summary>
  internal sealed class QuestionView : UserControl
  {
    /// <summary>
    /// Null whenever the form is not asking, which is what IsAsking reports and what Record checks
    /// before it uses the request.
    /// </summary>
    private QuestionRequest _request;
    /// <summary>
    /// Ranges from 0 to Questions.Count, and reaching Count means every question has been answered.
    /// </summary>
    private int _index;

    private readonly StackPanel _body = new StackPanel();
    private readonly Border _frame = new Border
    {
      BorderThickness = new Thickness(1),
      Padding = new Thickness(10),
      Margin = new Thickness(0, 6, 0, 0),
      Visibility = Visibility.Collapsed
    };

    public event Action Finished;

    public QuestionView()
    {
      // The resource references keep the frame's brushes following the current Visual Studio
      // theme, instead of fixing the colours when the control is built.
      _frame.SetResourceReference(Border.BackgroundProperty, EnvironmentColors.ToolWindowBackgroundBrushKey);
      _frame.SetResourceReference(Border.BorderBrushProperty, EnvironmentColors.AccentBorderBrushKey);
      _frame.Child = _body;
      Content = _frame;
    }

    public bool IsAsking
    {
      get { return _request != null; }
    }

    public void Ask(QuestionRequest request)
    {
      // A request that is still showing is replaced outright, without calling its Dismiss or
      // raising Finished.
      _request = request;
      _index = 0;
      ShowCurrent();
    }

    public void Cancel()
    {
      // Clears state without notifying the request. Complete and the Dismiss button call this
      // first and then report the outcome themselves.
      _request = null;
      _body.Children.Clear();
      _frame.Visibility = Visibility.Collapsed;
    }

    private void ShowCurrent()
    {
      // Removes the previous question's controls, whose click handlers still hold that question,
      // before the next one is built.
      _body.Children.Clear();

      // With two questions, _index is 2 after the second answer, so the request completes here. A
      // request with no questions completes as soon as it is asked.
      if (_request == null || _index >= _request.Questions.Count)
      {
        Complete();
        return;
      }

      UserQuestion question = _request.Questions[_index];

      if (!string.IsNullOrWhiteSpace(question.Header))
      {
        TextBlock header = new TextBlock
        {
          Text = question.Header.ToUpperInvariant(),
          FontSize = 10,
          Opacity = 0.6,
          Margin = new Thickness(0, 0, 0, 2)
        };
        header.SetResourceReference(TextBlock.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
        _body.Children.Add(header);
      }

      TextBlock text = new TextBlock
      {
        Text = question.Text,
        TextWrapping = TextWrapping.Wrap,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 0, 0, 6)
      };
      text.SetResourceReference(TextBlock.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
      _body.Children.Add(text);

      // Shown only when there is more than one question, so the second of three reads "Question 2
      // of 3".
      if (_request.Questions.Count > 1)
      {
        TextBlock counter = new TextBlock
        {
          Text = "Question " + (_index + 1) + " of " + _request.Questions.Count,
          FontSize = 10,
          Opacity = 0.6,
          Margin = new Thickness(0, 0, 0, 6)
        };
        counter.SetResourceReference(TextBlock.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
        _body.Children.Add(counter);
      }

      if (question.MultiSelect)
      {
        BuildMultiSelect(question);
      }
      else
      {
        BuildSingleSelect(question);
      }

      // The free-text row and the Dismiss button follow every question, whether it is
      // single-select or multi-select.
      BuildFreeText(question);
      _frame.Visibility = Visibility.Visible;
    }

    private void BuildSingleSelect(UserQuestion question)
    {
      foreach (QuestionOption option in question.Options)
      {
        // Each button's lambda records the label of its own option.
        QuestionOption captured = option;
        _body.Children.Add(OptionButton(option, () => Record(question, captured.Label)));
      }
    }

    private void BuildMultiSelect(UserQuestion question)
    {
      List<CheckBox> boxes = new List<CheckBox>();

      foreach (QuestionOption option in question.Options)
      {
        CheckBox box = new CheckBox
        {
          Content = BuildOptionContent(option),
          Margin = new Thickness(0, 2, 0, 2),
          Tag = option.Label
        };
        box.SetResourceReference(Control.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
        boxes.Add(box);
        _body.Children.Add(box);
      }

      Button send = new Button
      {
        Content = "Send",
        Padding = new Thickness(12, 3, 12, 3),
        HorizontalAlignment = HorizontalAlignment.Left,
        Margin = new Thickness(0, 8, 0, 0)
      };
      VsTheme.ThemeButton(send);
      send.Click += (s, e) =>
      {
        // Joins the checked labels in option order, so ticking A and C records "A, C". Sending
        // with nothing ticked records an empty string.
        List<string> chosen = new List<string>();
        foreach (CheckBox box in boxes)
        {
          if (box.IsChecked == true)
          {
            chosen.Add((string)box.Tag);
          }
        }
        Record(question, string.Join(", ", chosen.ToArray()));
      };
      _body.Children.Add(send);
    }

    private void BuildFreeText(UserQuestion question)
    {
      Grid row = new Grid { Margin = new Thickness(0, 8, 0, 0) };
      row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

      TextBox other = new TextBox { Margin = new Thickness(0, 0, 6, 0) };
      other.SetResourceReference(Control.BackgroundProperty, EnvironmentColors.ToolWindowBackgroundBrushKey);
      other.SetResourceReference(Control.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
      other.SetResourceReference(Control.BorderBrushProperty, EnvironmentColors.ToolWindowBorderBrushKey);
      other.ToolTip = "Answer in your own words instead of choosing an option";

      Button submit = new Button { Content = "Other", Padding = new Thickness(10, 2, 10, 2) };
      VsTheme.ThemeButton(submit);

      submit.Click += (s, e) =>
      {
        // A blank entry is ignored, and a typed answer is trimmed before it is recorded.
        if (string.IsNullOrWhiteSpace(other.Text)) return;
        Record(question, other.Text.Trim());
      };
      other.KeyDown += (s, e) =>
      {
        // Enter behaves like the Other button. The key is marked handled only when an answer is
        // actually recorded.
        if (e.Key != Key.Enter) return;
        if (string.IsNullOrWhiteSpace(other.Text)) return;
        e.Handled = true;
        Record(question, other.Text.Trim());
      };

      Grid.SetColumn(other, 0);
      Grid.SetColumn(submit, 1);
      row.Children.Add(other);
      row.Children.Add(submit);
      _body.Children.Add(row);

      Button skip = new Button
      {
        Content = "Dismiss",
        Padding = new Thickness(10, 2, 10, 2),
        HorizontalAlignment = HorizontalAlignment.Right,
        Margin = new Thickness(0, 6, 0, 0)
      };
      VsTheme.ThemeButton(skip);
      skip.Click += (s, e) =>
      {
        // Keeps the request before Cancel sets _request to null, so that request can still be
        // dismissed afterwards.
        QuestionRequest request = _request;
        Cancel();
        if (request != null) request.Dismiss();
        RaiseFinished();
      };
      _body.Children.Add(skip);
    }

    private Button OptionButton(QuestionOption option, Action onClick)
    {
      Button button = new Button
      {
        Content = BuildOptionContent(option),
        HorizontalAlignment = HorizontalAlignment.Stretch,
        HorizontalContentAlignment = HorizontalAlignment.Left,
        Padding = new Thickness(8, 5, 8, 5),
        Margin = new Thickness(0, 2, 0, 2)
      };
      button.Click += (s, e) => onClick();
      return button;
    }

    private static object BuildOptionContent(QuestionOption option)
    {
      StackPanel panel = new StackPanel();
      panel.Children.Add(new TextBlock
      {
        Text = option.Label,
        FontWeight = FontWeights.SemiBold
      });
      if (!string.IsNullOrWhiteSpace(option.Description))
      {
        panel.Children.Add(new TextBlock
        {
          Text = option.Description,
          TextWrapping = TextWrapping.Wrap,
          Opacity = 0.7,
          FontSize = 11,
          Margin = new Thickness(0, 2, 0, 0)
        });
      }
      return panel;
    }

    private void Record(UserQuestion question, string answer)
    {
      // Makes a click that arrives after Cancel do nothing, so it neither records an answer nor
      // moves the index.
      if (_request == null) return;
      _request.Answer(question, answer);
      _index++;
      ShowCurrent();
    }

    private void Complete()
    {
      // Keeps the request before Cancel clears it. Submit runs only when the request reports
      // IsComplete, but Finished is raised in either case.
      QuestionRequest request = _request;
      Cancel();
      if (request != null && request.IsComplete) request.Submit();
      RaiseFinished();
    }

    private void RaiseFinished()
    {
      // Exceptions from subscribers are written to the log, so they do not propagate out of the
      // button click that led here.
      try
      {
        if (Finished != null) Finished();
      }
      catch (Exception ex)
      {
        BridgeLog.Write("panel: question finished handler threw: " + ex.Message);
      }
    }
  }
}
