/*
 * Drives a sign-in screen whose Mode (owner, staff, forgot, signup) selects the form. Each command
 * validates the typed fields, then runs its server calls through Run, which blocks overlapping
 * calls and turns failures into Error text. The forgot and signup flows have two steps: requesting
 * a code sets Step to 2 and starts the Wait countdown, and submitting the code ends in Opened, as
 * the sign-in commands do.
 */
using System.Windows.Threading;
using Wellabex.Restro.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Wellabex.Restro.Desktop.ViewModels;

internal sealed partial class SignInVM : ObservableObject
{
    public bool IsOwner => Mode == "owner";
    public bool IsStaff => Mode == "staff";
    public bool IsForgot => Mode == "forgot";
    public bool IsSignup => Mode == "signup";
    public bool CanResend => Wait <= 0;
    public string ResendText => Wait > 0 ? $"Resend in 0:{Wait:00}" : "Resend code";
    public string Title => Mode switch
    {
        "staff" => "Staff sign in",
        "forgot" => "Forgot password",
        "signup" => "New restaurant",
        _ => "Sign in",
    };

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOwner), nameof(IsStaff), nameof(IsForgot), nameof(IsSignup), nameof(Title))]
    private string mode = "owner";
    [ObservableProperty] private int step = 1;
    [ObservableProperty] private string phone = "";
    [ObservableProperty] private string ownerPhone = "";
    [ObservableProperty] private string password = "";
    [ObservableProperty] private string code = "";
    [ObservableProperty] private string name = "";
    [ObservableProperty] private string restaurant = "";
    [ObservableProperty] private bool busy;
    [ObservableProperty] private string error = "";
    [ObservableProperty] private string note = "";
    /// <summary>
    /// Seconds left before a code can be requested again; clock lowers it once per second.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanResend), nameof(ResendText))] private int wait;
    private readonly DispatcherTimer clock = new() { Interval = TimeSpan.FromSeconds(1) };

    public SignInVM()
    {
        clock.Tick += (_, _) =>
        {
            // The timer stops on the first tick after Wait reaches 0, not on the tick that reaches
            // it.
            if (Wait > 0) Wait--; else clock.Stop();
        };
    }

    public static string Digits(string s)
    {
        // Keeps only digits, then drops one prefix, e.g. "+91 98765 43210" gives "919876543210"
        // (12 digits), which becomes "9876543210"; an 11-digit number starting with 0 loses the 0.
        var d = new string((s ?? "").Where(char.IsDigit).ToArray());
        if (d.Length == 12 && d.StartsWith("91")) d = d[2..];
        if (d.Length == 11 && d.StartsWith('0')) d = d[1..];
        return d;
    }

    /// <summary>
    /// Needs exactly 10 digits with a first digit of 6 to 9; an empty string fails on length before
    /// s[0] is read.
    /// </summary>
    private static bool TenDigits(string s) => s.Length == 10 && "6789".Contains(s[0]);

    [RelayCommand]
    private void Door(string to)
    {
        // Phone and OwnerPhone are not cleared, so a typed number carries over to the next form.
        Mode = to;
        Step = 1;
        Error = "";
        Note = "";
        Code = "";
        Password = "";
    }

    private async Task Run(Func<Task> work)
    {
        // A second call while one is running is dropped, not queued.
        if (Busy) return;
        Busy = true;
        // Cleared before work runs, so validation messages set inside work stay visible.
        Error = "";
        try { await work(); }
        catch (ApiException e) { Error = e.Message; }
        catch (Exception e)
        {
            Error = "Something went wrong: " + e.Message;
            Log.Write("sign-in", e);
        }
        finally { Busy = false; }
    }

    private void Countdown(string serverWords = null)
    {
        var m = System.Text.RegularExpressions.Regex.Match(serverWords ?? "", @"(\d+)\s*s");
        // Takes the first number followed by "s": "retry in 45 s" gives 45 and "500s" is clamped
        // to 120. With no match the countdown is 30.
        Wait = m.Success && int.TryParse(m.Groups[1].Value, out var n) ? Math.Clamp(n, 1, 120) : 30;
        clock.Start();
    }

    private async Task Opened()
    {
        Hub.I.SignedInNow();
        await ShellVM.I.Start();
    }

    [RelayCommand]
    private Task SignIn() => Run(async () =>
    {
        var ph = Digits(Phone);
        if (!TenDigits(ph)) { Error = "Enter the 10-digit mobile number."; return; }
        if (Password.Length < 4) { Error = "Enter your password."; return; }
        // Opened runs only if Login returns without throwing; otherwise Run shows the error.
        await Hub.I.Api.Login(ph, Password);
        await Opened();
    });

    [RelayCommand]
    private Task StaffSignIn() => Run(async () =>
    {
        var owner = Digits(OwnerPhone);
        var staff = Digits(Phone);
        if (!TenDigits(owner)) { Error = "Enter the owner's 10-digit mobile number."; return; }
        if (!TenDigits(staff)) { Error = "Enter your 10-digit mobile number."; return; }
        if (Password.Length < 4) { Error = "Enter the password the owner gave you."; return; }
        await Hub.I.Api.StaffLogin(owner, staff, Password);
        await Opened();
    });

    [RelayCommand]
    private Task SendResetCode() => Run(async () =>
    {
        var ph = Digits(Phone);
        if (!TenDigits(ph)) { Error = "Enter the 10-digit mobile number of the account."; return; }
        try
        {
            Note = await Hub.I.Api.Forgot(ph);
            Step = 2;
            Countdown();
        }
        catch (ApiException e) when (e.Code == 429)
        {
            Countdown(e.Message);
            throw;
        }
    });

    [RelayCommand]
    private Task Reset() => Run(async () =>
    {
        var ph = Digits(Phone);
        // Phone is not re-checked here; this step reuses the number from the code request.
        if (Code.Trim().Length < 4) { Error = "Enter the code sent to your phone."; return; }
        if (Password.Length < 6) { Error = "Make the new password at least 6 characters."; return; }
        await Hub.I.Api.Reset(ph, Code.Trim(), Password);
        // Signs in with the new password right after the reset succeeds.
        await Hub.I.Api.Login(ph, Password);
        await Opened();
    });

    [RelayCommand]
    private Task SendSignupCode() => Run(async () =>
    {
        var ph = Digits(Phone);
        if (!TenDigits(ph)) { Error = "Enter your 10-digit mobile number."; return; }
        try
        {
            Note = await Hub.I.Api.SignupOtp(ph);
            Step = 2;
            Countdown();
        }
        catch (ApiException e) when (e.Message.Contains("already", StringComparison.OrdinalIgnoreCase))
        {
            Mode = "owner";
            Note = "This number already has an account. Sign in with its password.";
        }
    });

    [RelayCommand]
    private Task Signup() => Run(async () =>
    {
        var ph = Digits(Phone);
        if (Code.Trim().Length < 4) { Error = "Enter the code sent to your phone."; return; }
        if (string.IsNullOrWhiteSpace(Name)) { Error = "Enter your name."; return; }
        if (string.IsNullOrWhiteSpace(Restaurant)) { Error = "Enter the restaurant's name."; return; }
        if (Password.Length < 6) { Error = "Make the password at least 6 characters."; return; }
        // The code is verified before the account is created, so a wrong code stops Signup.
        await Hub.I.Api.VerifySignupOtp(ph, Code.Trim());
        await Hub.I.Api.Signup(Name.Trim(), ph, Password, Restaurant.Trim());
        await Opened();
    });

    [RelayCommand]
    private Task Resend()
    {
        // Picks the code request that matches the current flow; any other mode falls through to
        // the reset code.
        if (IsSignup) return SendSignupCode();
        return SendResetCode();
    }
}
