# Stand-in for the Windows Storage module, with only the cmdlets and parameters ZALTELOR calls. The attached
# disks are listed in stubs/disks.csv; the stand-in machine is the current folder: disk N's bytes are the file
# \\.\PhysicalDriveN, volume X the folder X:\, and volumes.txt (Letter|Disk|Label|Image) and offline.txt
# (disk numbers) remember the rest. .NET paths are used, as \ is a plain character in a name here.
function Volumes { if ([IO.File]::Exists('volumes.txt')) { Import-Csv volumes.txt -Delimiter '|' -Header DriveLetter, Disk, Label, Image } }
function Offline { if ([IO.File]::Exists('offline.txt')) { [IO.File]::ReadAllLines('offline.txt') } }
function Get-Disk([int]$Number = -1) {
  $all = Import-Csv "$PSScriptRoot/../disks.csv" | ? { $Number -lt 0 -or $_.Number -eq $Number } | % {
    [pscustomobject]@{ Number = [int]$_.Number; FriendlyName = $_.FriendlyName; BusType = $_.BusType; IsBoot = $_.IsBoot -eq 'True'
      IsSystem = $_.IsSystem -eq 'True'; Size = [long]$_.Size; IsOffline = (Offline) -contains $_.Number } }
  if (!$all) { throw "No MSFT_Disk objects found with property 'Number' equal to '$Number'." } else { $all }
}
function Set-Disk([int]$Number, [bool]$IsOffline) {
  $o = @(Offline) -ne $Number; if ($IsOffline) { $o += $Number }
  if (Get-Disk -Number $Number) { [IO.File]::WriteAllLines('offline.txt', [string[]]$o) }
}
function Update-Disk([int]$Number) { $null = Get-Disk -Number $Number }
function Get-Partition([int]$DiskNumber) { Volumes | ? Disk -eq $DiskNumber | % { [pscustomobject]@{ DiskNumber = $DiskNumber; DriveLetter = [char]$_.DriveLetter } } }
function Get-Volume {
  param([Parameter(ValueFromPipelineByPropertyName)][char]$DriveLetter)
  process { Volumes | ? DriveLetter -eq $DriveLetter | % { [pscustomobject]@{ DriveLetter = [char]$_.DriveLetter; FileSystemLabel = $_.Label } } }
}
function Mount-DiskImage([string]$ImagePath, [switch]$PassThru) {
  $l = [char[]](68..90) | ? { ![IO.Directory]::Exists("${_}:\") } | select -First 1
  $null = [IO.Directory]::CreateDirectory("${l}:\")
  bsdtar -xf $ImagePath -C "${l}:\"
  if ($LASTEXITCODE) { [IO.Directory]::Delete("${l}:\", $true); throw "Mount-DiskImage: $ImagePath is no readable image." }
  Add-Content volumes.txt "$l|||$ImagePath"
  if ($PassThru) { [pscustomobject]@{ ImagePath = $ImagePath; DriveLetter = $l } }
}
function Dismount-DiskImage([string]$ImagePath) {
  $v = @(Volumes)
  $v | ? Image -eq $ImagePath | % { [IO.Directory]::Delete("$($_.DriveLetter):\", $true) }
  Set-Content volumes.txt ($v | ? Image -ne $ImagePath | % { "$($_.DriveLetter)|$($_.Disk)|$($_.Label)|$($_.Image)" })
}
