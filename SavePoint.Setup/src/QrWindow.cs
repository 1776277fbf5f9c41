using System.Drawing;
using System.Windows.Forms;

namespace SavePoint.Setup;

/// <summary>
/// 부모님 폰으로 찍을 연결 QR을 보여 주는 창. 시간이 다 되면 스스로 닫히고(IsTimedOut),
/// 연결되면 폴링 스레드가 SetLinked로 알려 창을 닫는다. 사용자가 닫으면 기다림이 끝난다.
/// </summary>
public sealed class QrWindow : Form
{
    private readonly DateTimeOffset _deadline;
    private readonly Label _timeLeft;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private volatile bool _isLinked;

    public QrWindow(Image qr, TimeSpan timeout)
    {
        _deadline = DateTimeOffset.UtcNow.Add(timeout);

        Text = "세이브포인트 폰 연결";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        ClientSize = new Size(420, 500);

        var picture = new PictureBox { Image = qr, SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Fill };
        var guide = new Label
        {
            Text = "부모님 폰 카메라로 QR을 찍어 주세요.\n연결해야 시간 관리가 시작돼요.",
            Dock = DockStyle.Top,
            Height = 50,
            TextAlign = ContentAlignment.MiddleCenter,
        };
        _timeLeft = new Label { Dock = DockStyle.Bottom, Height = 40, TextAlign = ContentAlignment.MiddleCenter };
        Controls.Add(picture);
        Controls.Add(guide);
        Controls.Add(_timeLeft);

        _timer.Tick += (_, _) => UpdateTimeLeft();
        Load += (_, _) =>
        {
            UpdateTimeLeft();
            _timer.Start();
        };
        // 창이 뜨기 전에 연결됐으면 뜨자마자 닫는다.
        Shown += (_, _) =>
        {
            if (_isLinked)
            {
                Close();
            }
        };
    }

    public bool IsLinked => _isLinked;

    public string LinkedNickname { get; private set; } = string.Empty;

    public bool IsTimedOut { get; private set; }

    /// <summary>폴링 스레드에서 불린다. 창이 떠 있으면 창의 스레드에서 닫는다.</summary>
    public void SetLinked(string nickname)
    {
        LinkedNickname = nickname;
        _isLinked = true;
        if (IsHandleCreated)
        {
            BeginInvoke(new Action(Close));
        }
    }

    private void UpdateTimeLeft()
    {
        var left = _deadline - DateTimeOffset.UtcNow;
        if (left <= TimeSpan.Zero)
        {
            IsTimedOut = true;
            _timer.Stop();
            Close();
            return;
        }

        _timeLeft.Text = $"남은 시간 {(int)left.TotalMinutes}분 {left.Seconds:00}초";
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
        }

        base.Dispose(disposing);
    }
}
