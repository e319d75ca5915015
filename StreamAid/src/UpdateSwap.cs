/*
 * Turns two fixed PowerShell templates into runnable scripts by replacing each __NAME__
 * placeholder with a quoted literal or an invariant-culture number. Build fills the full
 * swap-and-confirm script. BuildRestore fills a shorter script that only waits for the owner
 * process to exit and puts the backup back over the target. Both scripts take the same
 * per-account, per-install mutex before touching any file, and a script that finds the lock
 * already held exits 0 without acting. The caller passes paths and hashes it computed itself, and
 * the scripts hash the files on disk again before each step.
 */
using System.Globalization;

// Builds the PowerShell script that finishes an update with File.Replace. The script waits for the
// running program to exit and checks that the staged program and the backup still hold the expected
// SHA-256. It then swaps them in the same directory, with the old file becoming the backup, and
// starts the new program with --update-candidate. It waits for the candidate's confirmed version in
// the state file before exit 0, and then deletes the staged and backup files and itself.
// If the new build does not confirm, it restores the old build and starts it with --update-restored
// (exit 2) or writes a recovery notice (exit 3). A named mutex per account and install path keeps a
// second update operation from running at the same time.
internal static class UpdateSwap {
    /// <summary>
    /// Only the confirmed-update path of the swap script deletes its own file through
    /// $PSCommandPath, so every rollback or early exit leaves the script on disk.
    /// </summary>
    internal const string ScriptName = "finish-update.ps1";
    /// <summary>
    /// Default for waitSeconds. The scripts poll every 250 ms for the owner process id to
    /// disappear, so 30 seconds is about 120 polls; if the process is still running afterwards they
    /// exit 0 and touch no file.
    /// </summary>
    internal const int WaitSeconds = 30;
    /// <summary>
    /// Default for confirmSeconds. The swap script reads the state file every 500 ms, so 45 seconds
    /// allows about 90 reads for confirmedVersion to match before the candidate is killed and the
    /// backup restored.
    /// </summary>
    internal const int ConfirmSeconds = 45;

    /// <summary>
    /// Wraps a value as a PowerShell single-quoted literal, in which neither $ nor a backtick
    /// expands and an embedded quote is written twice; null becomes ''. Example: O'Neil becomes
    /// 'O''Neil'.
    /// </summary>
    private static string Quote(string value) {
        return "'" + (value ?? "").Replace("'", "''") + "'";
    }
    /// <summary>
    /// Both hashes are lower-cased to match Get-Sha, which lower-cases Get-FileHash output, so an
    /// upper-case hex digest from the caller still compares equal in the script.
    /// </summary>
    internal static string Build(string target, string staged, string backup, int ownerPid, string newSha256, string oldSha256, string statePath, string newVersion, int waitSeconds, int confirmSeconds) {
        string s = Template;
        // The lock name is hashed from the target path, so passing the same install path to Build
        // and BuildRestore gives both scripts the same mutex.
        s = s.Replace("__TARGET__", Quote(target));
        s = s.Replace("__NEW__", Quote(staged));
        s = s.Replace("__BACKUP__", Quote(backup));
        s = s.Replace("__STATE__", Quote(statePath));
        s = s.Replace("__VERSION__", Quote(newVersion));
        // __NEWSHA__ is replaced after __NEW__ and is not changed by that earlier pass, because
        // __NEW__ needs two underscores directly after NEW.
        s = s.Replace("__NEWSHA__", Quote((newSha256 ?? "").ToLowerInvariant()));
        s = s.Replace("__OLDSHA__", Quote((oldSha256 ?? "").ToLowerInvariant()));
        // Numeric placeholders are written unquoted so the script receives integers, and the
        // invariant culture keeps the text the same under any system locale.
        s = s.Replace("__WAIT__", waitSeconds.ToString(CultureInfo.InvariantCulture));
        s = s.Replace("__CONFIRM__", confirmSeconds.ToString(CultureInfo.InvariantCulture));
        s = s.Replace("__PID__", ownerPid.ToString(CultureInfo.InvariantCulture));
        return s;
    }
    /// <summary>
    /// Fills the recovery template, which needs no staged file, state file or version: it only
    /// waits for ownerPid to exit, checks the backup against oldSha256 and moves the backup back
    /// over the target.
    /// </summary>
    internal static string BuildRestore(string target, string backup, int ownerPid, string oldSha256, int waitSeconds) {
        string s = RestoreTemplate;
        s = s.Replace("__TARGET__", Quote(target));
        s = s.Replace("__BACKUP__", Quote(backup));
        s = s.Replace("__OLDSHA__", Quote((oldSha256 ?? "").ToLowerInvariant()));
        s = s.Replace("__WAIT__", waitSeconds.ToString(CultureInfo.InvariantCulture));
        s = s.Replace("__PID__", ownerPid.ToString(CultureInfo.InvariantCulture));
        return s;
    }


    /// <summary>
    /// Recovery script. After the same lock and owner-process wait as the swap script, it makes up
    /// to 10 attempts to put the backup back, sleeping 300 ms after any error: File.Replace with no
    /// further backup when the target exists, a plain Move when it does not. A backup whose hash no
    /// longer equals OldSha ends the attempts at once. Success is judged by hashing the target
    /// again; the old build then starts with --update-restored and the script exits 0. Otherwise it
    /// writes update-recovery.txt beside the target and exits 3. Exit 1 means the mutex could not
    /// be created.
    /// </summary>
    private const string RestoreTemplate = @"
$ErrorActionPreference = 'Stop'
$Target = __TARGET__
$Backup = __BACKUP__
$OldSha = __OLDSHA__
$WaitSeconds = __WAIT__
$OwnerPid = __PID__

function Get-Sha([string]$Path) { (Get-FileHash -LiteralPath $Path -Algorithm SHA256).Hash.ToLowerInvariant() }
function Start-Target([string]$ChildFlag) {
  try {
    if ($ChildFlag) { Start-Process -FilePath $Target -ArgumentList $ChildFlag -PassThru | Out-Null }
    else { Start-Process -FilePath $Target -PassThru | Out-Null }
  } catch { }
}

# One update lock per account and installation, shared by the swap and recovery scripts. Global\ so
# two sessions of the same user cannot both replace the same program; the name carries a hash of the
# canonical install path so a second installation is not blocked. The ACL lists only this account
# and SYSTEM, so no other account can open or interfere with the lock.
$Sid = [Security.Principal.WindowsIdentity]::GetCurrent().User.Value
$Canonical = [IO.Path]::GetFullPath($Target).ToLowerInvariant()
$Hasher = [Security.Cryptography.SHA256]::Create()
$PathHash = -join ($Hasher.ComputeHash([Text.Encoding]::UTF8.GetBytes($Canonical)) | ForEach-Object { $_.ToString('x2') })
$LockName = 'Global\StreamAidUpdate-' + $Sid + '-' + $PathHash.Substring(0, 16)
$UserSid = [Security.Principal.SecurityIdentifier]::new($Sid)
$SystemSid = [Security.Principal.SecurityIdentifier]::new([Security.Principal.WellKnownSidType]::LocalSystemSid, $null)
$LockSecurity = [System.Security.AccessControl.MutexSecurity]::new()
$LockSecurity.SetAccessRuleProtection($true, $false)
$LockSecurity.AddAccessRule([System.Security.AccessControl.MutexAccessRule]::new($UserSid, [System.Security.AccessControl.MutexRights]::FullControl, [System.Security.AccessControl.AccessControlType]::Allow))
$LockSecurity.AddAccessRule([System.Security.AccessControl.MutexAccessRule]::new($SystemSid, [System.Security.AccessControl.MutexRights]::FullControl, [System.Security.AccessControl.AccessControlType]::Allow))
$created = $false
$mutex = $null
try { $mutex = [System.Threading.Mutex]::new($false, $LockName, [ref]$created, $LockSecurity) } catch { $mutex = $null }
if (-not $mutex) { exit 1 }
$owned = $false
try { $owned = $mutex.WaitOne(0) } catch { $owned = $false }
if (-not $owned) { exit 0 }

$deadline = (Get-Date).AddSeconds($WaitSeconds)
while ((Get-Date) -lt $deadline) {
  if (-not (Get-Process -Id $OwnerPid -ErrorAction SilentlyContinue)) { break }
  Start-Sleep -Milliseconds 250
}
if (Get-Process -Id $OwnerPid -ErrorAction SilentlyContinue) { exit 0 }

for ($i = 0; $i -lt 10; $i++) {
  try {
    if ((Get-Sha $Backup) -ne $OldSha) { break }
    if (Test-Path -LiteralPath $Target) {
      [IO.File]::Replace($Backup, $Target, [NullString]::Value)
    } else {
      [IO.File]::Move($Backup, $Target)
    }
    if ((Get-Sha $Target) -eq $OldSha) { Start-Target '--update-restored'; exit 0 }
  } catch { Start-Sleep -Milliseconds 300 }
}

$Notice = Join-Path (Split-Path -Parent $Target) 'update-recovery.txt'
try {
  [IO.File]::WriteAllText($Notice, 'Stream Aid could not put the previous version back. Run the Stream Aid installer again. The previous program is kept at: ' + $Backup + ""`r`n"")
} catch { }
exit 3
";

    /// <summary>
    /// Swap script, in order: take the lock, wait for the owner to exit, re-hash the staged, backup
    /// and live files, File.Replace, strip Zone.Identifier, rewrite VERSION.txt through a temporary
    /// file, start the candidate and poll the state file. Exits 0 when the owner is still running,
    /// the lock is held elsewhere or the update is confirmed with the new hash still on disk; 1
    /// when the lock cannot be made, a check fails or the swap throws; 2 after a rollback; 3 when
    /// rollback fails. Test-SameVersion counts 1.2 and 1.2.0 as equal but never matches 1 or 1.2.x.
    /// </summary>
    private const string Template = @"
$ErrorActionPreference = 'Stop'
$Target = __TARGET__
$New = __NEW__
$Backup = __BACKUP__
$StatePath = __STATE__
$NewVersion = __VERSION__
$NewSha = __NEWSHA__
$OldSha = __OLDSHA__
$WaitSeconds = __WAIT__
$ConfirmSeconds = __CONFIRM__
$OwnerPid = __PID__

function Get-Sha([string]$Path) { (Get-FileHash -LiteralPath $Path -Algorithm SHA256).Hash.ToLowerInvariant() }
function Write-Notice([string]$Text) {
  try { [IO.File]::WriteAllText((Join-Path (Split-Path -Parent $Target) 'update-recovery.txt'), $Text + ""`r`n"") } catch { }
}
function Start-Target([string]$ChildFlag) {
  try {
    if ($ChildFlag) { Start-Process -FilePath $Target -ArgumentList $ChildFlag -PassThru | Out-Null }
    else { Start-Process -FilePath $Target -PassThru | Out-Null }
  } catch { }
}
# Acceptance is semantic only for strictly valid versions: two to four dot-separated ASCII
# integer parts, each parsed by Int32.TryParse so overflow is rejected. Missing trailing parts
# count as zero. Anything malformed, empty or overflowing never confirms anything.
function Test-SameVersion([string]$a, [string]$b) {
  if ([string]::IsNullOrEmpty($a) -or [string]::IsNullOrEmpty($b)) { return $false }
  $pa = $a.Split('.')
  $pb = $b.Split('.')
  if ($pa.Length -lt 2 -or $pa.Length -gt 4 -or $pb.Length -lt 2 -or $pb.Length -gt 4) { return $false }
  $na = @()
  $nb = @()
  foreach ($p in $pa) {
    if ($p -notmatch '\A[0-9]+\z') { return $false }
    $v = 0
    if (-not [int]::TryParse($p, [ref]$v)) { return $false }
    $na += $v
  }
  foreach ($p in $pb) {
    if ($p -notmatch '\A[0-9]+\z') { return $false }
    $v = 0
    if (-not [int]::TryParse($p, [ref]$v)) { return $false }
    $nb += $v
  }
  $n = [Math]::Max($na.Length, $nb.Length)
  for ($i = 0; $i -lt $n; $i++) {
    $x = 0; $y = 0
    if ($i -lt $na.Length) { $x = $na[$i] }
    if ($i -lt $nb.Length) { $y = $nb[$i] }
    if ($x -ne $y) { return $false }
  }
  return $true
}
function Restore-Old {
  for ($i = 0; $i -lt 5; $i++) {
    try {
      if ((Get-Sha $Backup) -ne $OldSha) { return $false }
      [IO.File]::Replace($Backup, $Target, [NullString]::Value)
      return ((Get-Sha $Target) -eq $OldSha)
    } catch { Start-Sleep -Milliseconds 300 }
  }
  return $false
}

# One update lock per account and installation, shared by the swap and recovery scripts. Global\ so
# two sessions of the same user cannot both replace the same program; the name carries a hash of the
# canonical install path so a second installation is not blocked. The ACL lists only this account
# and SYSTEM, so no other account can open or interfere with the lock.
$Sid = [Security.Principal.WindowsIdentity]::GetCurrent().User.Value
$Canonical = [IO.Path]::GetFullPath($Target).ToLowerInvariant()
$Hasher = [Security.Cryptography.SHA256]::Create()
$PathHash = -join ($Hasher.ComputeHash([Text.Encoding]::UTF8.GetBytes($Canonical)) | ForEach-Object { $_.ToString('x2') })
$LockName = 'Global\StreamAidUpdate-' + $Sid + '-' + $PathHash.Substring(0, 16)
$UserSid = [Security.Principal.SecurityIdentifier]::new($Sid)
$SystemSid = [Security.Principal.SecurityIdentifier]::new([Security.Principal.WellKnownSidType]::LocalSystemSid, $null)
$LockSecurity = [System.Security.AccessControl.MutexSecurity]::new()
$LockSecurity.SetAccessRuleProtection($true, $false)
$LockSecurity.AddAccessRule([System.Security.AccessControl.MutexAccessRule]::new($UserSid, [System.Security.AccessControl.MutexRights]::FullControl, [System.Security.AccessControl.AccessControlType]::Allow))
$LockSecurity.AddAccessRule([System.Security.AccessControl.MutexAccessRule]::new($SystemSid, [System.Security.AccessControl.MutexRights]::FullControl, [System.Security.AccessControl.AccessControlType]::Allow))
$created = $false
$mutex = $null
try { $mutex = [System.Threading.Mutex]::new($false, $LockName, [ref]$created, $LockSecurity) } catch { $mutex = $null }
if (-not $mutex) { exit 1 }
$owned = $false
try { $owned = $mutex.WaitOne(0) } catch { $owned = $false }
if (-not $owned) { exit 0 }

# 1. Wait for the running program to exit, by process id, at most $WaitSeconds. On timeout the
#    program is still running, so nothing is touched and nothing else is started.
$deadline = (Get-Date).AddSeconds($WaitSeconds)
while ((Get-Date) -lt $deadline) {
  if (-not (Get-Process -Id $OwnerPid -ErrorAction SilentlyContinue)) { break }
  Start-Sleep -Milliseconds 250
}
if (Get-Process -Id $OwnerPid -ErrorAction SilentlyContinue) { exit 0 }

# 2. The staged program must be exactly the bytes the app verified.
if (-not (Test-Path -LiteralPath $New)) { exit 1 }
if ((Get-Sha $New) -ne $NewSha) { Remove-Item -LiteralPath $New -Force -ErrorAction SilentlyContinue; exit 1 }

# 3. The backup and the live program must still be the old bytes before anything is replaced.
if ((Get-Sha $Backup) -ne $OldSha) { exit 1 }
if ((Get-Sha $Target) -ne $OldSha) { exit 1 }

# 4. Same-directory replacement: target <- staged, and the old target is moved onto the backup.
$swapped = $false
try {
  [IO.File]::Replace($New, $Target, $Backup)
  $swapped = $true
} catch { $swapped = $false }

if (-not $swapped) {
  if ((Get-Sha $Target) -eq $OldSha) { Start-Target '--update-restored' }
  exit 1
}

if ((Get-Sha $Target) -ne $NewSha) {
  if (Restore-Old) { Start-Target '--update-restored'; exit 2 }
  exit 3
}

# 4b. File.Replace can leave the old target's download marker on the new file. Remove the
#     Zone.Identifier stream after the swap, before the new program is started, so SmartScreen
#     does not see a freshly downloaded unsigned exe on every post-update launch.
try { Remove-Item -LiteralPath ($Target + ':Zone.Identifier') -Force -ErrorAction SilentlyContinue } catch { }

# 5. VERSION.txt is for display only: confirmation uses the version compiled into the program.
$VersionFile = Join-Path (Split-Path -Parent $Target) 'VERSION.txt'
$VersionTemp = $VersionFile + '.writing'
try {
  [IO.File]::WriteAllText($VersionTemp, $NewVersion + ""`r`n"")
  if (Test-Path -LiteralPath $VersionFile) { [IO.File]::Replace($VersionTemp, $VersionFile, [NullString]::Value) } else { [IO.File]::Move($VersionTemp, $VersionFile) }
} catch {
  try { [IO.File]::WriteAllText($VersionFile, $NewVersion + ""`r`n"") } catch { }
}

# 6. Start the new build and wait for its confirmation point: the first window shown plus five
#    seconds, recorded as confirmedVersion in the update state. An empty pending state is not proof.
$proc = $null
# A start can fail (locked file, quota, policy): the watchdog below still has to run.
try { $proc = Start-Process -FilePath $Target -ArgumentList '--update-candidate' -PassThru } catch { $proc = $null }
$deadline = (Get-Date).AddSeconds($ConfirmSeconds)
$confirmed = $false
while ((Get-Date) -lt $deadline) {
  Start-Sleep -Milliseconds 500
  try {
    $state = Get-Content -LiteralPath $StatePath -Raw | ConvertFrom-Json
    if (Test-SameVersion ([string]$state.confirmedVersion) $NewVersion) { $confirmed = $true; break }
  } catch { }
}

if ($confirmed -and ((Get-Sha $Target) -eq $NewSha)) {
  Remove-Item -LiteralPath $Backup -Force -ErrorAction SilentlyContinue
  Remove-Item -LiteralPath $New -Force -ErrorAction SilentlyContinue
  Remove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue
  exit 0
}

try {
  if ($proc -and -not $proc.HasExited) { $proc.Kill(); $proc.WaitForExit(5000) | Out-Null }
} catch { }
# Windows may take a moment to release the image before the file can be replaced.
for ($i = 0; $i -lt 20; $i++) {
  if (-not $proc -or -not (Get-Process -Id $proc.Id -ErrorAction SilentlyContinue)) { break }
  Start-Sleep -Milliseconds 200
}
if (Restore-Old) { Start-Target '--update-restored'; exit 2 }

Write-Notice ('Stream Aid could not finish updating and could not put the previous version back. Run the Stream Aid installer again. The previous program is kept at: ' + $Backup)
exit 3
";
}
