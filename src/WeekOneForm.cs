namespace WeekTraceV2;

/// <summary>
/// The 周迹起点 dialog: the user picks a date in the week that becomes WEEK 1.
/// </summary>
internal sealed class WeekOneForm : Form
{
    private readonly DateTimePicker _picker;

    public WeekOneForm(DateTime start)
    {
        _picker = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy.MM.dd", Value = start, Font = Theme.Mono };
        TextPromptForm.BuildDialog(this, "周迹起点", _picker);
    }

    public DateTime Value => _picker.Value.Date;
}
