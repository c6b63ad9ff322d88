/*
 * Builds bootable USB sticks from an ISO or IMG file through a WinForms window that starts itself
 * again, elevated, as a worker. The form lists USB disks through PowerShell and writes the chosen
 * settings to a job file in the temp folder. It then launches the same executable with --worker
 * and that file under the runas verb. The worker either writes the image byte for byte to the
 * physical drive, or partitions and formats the stick and copies a mounted Windows ISO onto it.
 * The two processes share only files: the worker appends progress to a log that the form reloads
 * every 500 ms, and it writes a done file whose text ends the polling.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// Settings passed from the form to the worker process; Log and Done are the paths of the progress
/// log and the completion marker the form watches.
/// </summary>
internal class Job{
public string Image,Mode,Scheme,Label,Log,Done;public int Disk;public bool Bypass;
}
/// <summary>
/// Animated banner; Phase is set from outside by the form's 35 ms timer and runs from 0 to 89.
/// </summary>
internal class GlowHeader:Panel{
	public int Phase;
	public GlowHeader(){
		Height=126;Dock=DockStyle.Fill;DoubleBuffered=true;Margin=new Padding(0,0,0,12);
	}
	protected override void OnPaint(PaintEventArgs e){
		base.OnPaint(e);
		Rectangle r=ClientRectangle;
		e.Graphics.Clear(Color.FromArgb(7,14,29));
		using(LinearGradientBrush b=new LinearGradientBrush(r,
			Color.FromArgb(16,54,94),
			Color.FromArgb(5,13,29),
			0f))e.Graphics.FillRectangle(b,r);
		using(Pen line=new Pen(Color.FromArgb(75,71,224,255),1f))
			e.Graphics.DrawRectangle(line,0,0,Math.Max(0,Width-1),Math.Max(0,Height-1));
		using(Pen beam=new Pen(Color.FromArgb(55,65,220,255),2f))
		for(int k=-3;k<8;k++){
			// Beams move 5 px per phase step, and the -180 offset lets them enter from beyond the
			// left edge: with Phase 10, k 0 and Width 700, x is (50+0)%880-180 = -130.
			int x=(Phase*5+k*125)%(Width+180)-180;
			e.Graphics.DrawLine(beam,x,Height,x+180,0);
		}
		using(SolidBrush dot=new SolidBrush(Color.FromArgb(135,75,225,255)))
		for(int k=0;k<12;k++){
			// Math.Max guards the modulo against a zero-width panel; y stays within 16..107
			// because k*19%92 is at most 91.
			int x=(Phase*3+k*79)%Math.Max(1,Width);
			int y=16+(k*19%92);
			e.Graphics.FillEllipse(dot,x,y,4,4);
		}
		using(Font title=new Font("Segoe UI",25f,FontStyle.Bold),sub=new Font("Segoe UI",10f,FontStyle.Bold),tag=new Font("Segoe UI",8.5f),ready=new Font("Segoe UI",9f,FontStyle.Bold)){
		TextRenderer.DrawText(e.Graphics,"◈  ZALTELOR",title,new Point(25,16),Color.FromArgb(241,252,255),TextFormatFlags.NoPadding);
		TextRenderer.DrawText(e.Graphics,"BOOTABLE MEDIA STUDIO",sub,new Point(31,62),Color.FromArgb(111,225,255),TextFormatFlags.NoPadding);
		TextRenderer.DrawText(e.Graphics,"LOCAL  /  TRANSPARENT  /  SECURE",tag,new Point(31,87),Color.FromArgb(164,193,220),TextFormatFlags.NoPadding);
		// Math.Max keeps the ready tag right of the title on narrow headers.
		TextRenderer.DrawText(e.Graphics,"●  ENGINE READY",ready,new Point(Math.Max(410,Width-178),51),Color.FromArgb(71,235,255),TextFormatFlags.NoPadding);}
	}
}
internal class ZALTELOR:Form{
/// <summary>
/// Worker mode needs exactly two arguments with --worker first, and the second is the job file
/// path; any other command line opens the window.
/// </summary>
[STAThread]static void Main(string[] args){if(args.Length==2&&args[0]=="--worker")Worker(Read(args[1]));else{Application.EnableVisualStyles();Application.Run(new ZALTELOR());}}
TextBox image=new TextBox(),label=new TextBox{Text="ZALTELOR"};
ComboBox disks=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList},mode=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList},scheme=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};
TextBox log=new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,BackColor=Color.FromArgb(20,25,35),ForeColor=Color.White,Font=new Font("Consolas",9f)};
CheckBox bypass=new CheckBox{Text="Windows 11: TPM / Secure Boot / RAM-Prüfung überspringen",AutoSize=true,ForeColor=Color.FromArgb(125,220,255),FlatStyle=FlatStyle.Flat,BackColor=Color.FromArgb(7,14,29)};
Label status=new Label{Text="●  MEDIA ENGINE BEREIT",AutoSize=true,ForeColor=Color.FromArgb(70,220,255)};
Timer timer=new Timer{Interval=500};
Timer glow=new Timer{Interval=35};
int phase=0;
GlowHeader hero;
string logFile="",doneFile="";
public ZALTELOR(){
Text="ZALTELOR – Bootable USB Creator"; Width=780;Height=590;MinimumSize=new Size(680,510);StartPosition=FormStartPosition.CenterScreen;
BackColor=Color.FromArgb(7,14,29);ForeColor=Color.FromArgb(220,240,255);
DoubleBuffered=true;
// Row 0 holds the header, row 1 has no control, rows 2 to 8 hold the inputs and row 9 holds the
// log.
var t=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(18),ColumnCount=3,RowCount=10};
t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,110));t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,110));
t.BackColor=BackColor;
hero=new GlowHeader();
t.Controls.Add(hero,0,0);t.SetColumnSpan(hero,3);t.RowStyles.Add(new RowStyle(SizeType.Absolute,138));

t.Controls.Add(new Label{Text="ISO / IMG:",AutoSize=true,ForeColor=Color.FromArgb(160,215,245)},0,2);image.Dock=DockStyle.Fill;t.Controls.Add(image,1,2);var b=new Button{Text="AUSWÄHLEN",Dock=DockStyle.Fill};StyleButton(b);b.Click+=(s,e)=>Pick();t.Controls.Add(b,2,2);
t.Controls.Add(new Label{Text="Ziel-USB:",AutoSize=true,ForeColor=Color.FromArgb(160,215,245)},0,3);disks.Dock=DockStyle.Fill;t.Controls.Add(disks,1,3);var r=new Button{Text="↻  SCANNEN",Dock=DockStyle.Fill};StyleButton(r);r.Click+=(s,e)=>RefreshDisks();t.Controls.Add(r,2,3);
t.Controls.Add(new Label{Text="Modus:",AutoSize=true},0,4);mode.Items.AddRange(new object[]{"Direkt-Abbild (Linux/ISO/IMG)","Windows-Installer"});mode.SelectedIndex=0;mode.Dock=DockStyle.Fill;t.Controls.Add(mode,1,4);
t.Controls.Add(new Label{Text="Partition:",AutoSize=true},0,5);scheme.Items.AddRange(new object[]{"GPT (UEFI)","MBR (Legacy)"});scheme.SelectedIndex=0;scheme.Dock=DockStyle.Fill;t.Controls.Add(scheme,1,5);t.Controls.Add(label,2,5);
t.Controls.Add(bypass,0,6);t.SetColumnSpan(bypass,3);
t.Controls.Add(status,0,7);t.SetColumnSpan(status,3);
var go=new Button{Text="BOOT-STICK ERSTELLEN",Dock=DockStyle.Fill,Height=38,BackColor=Color.FromArgb(0,100,180),ForeColor=Color.White,FlatStyle=FlatStyle.Flat};go.Click+=(s,e)=>StartJob();t.Controls.Add(go,0,8);t.SetColumnSpan(go,3);

image.BackColor=Color.FromArgb(15,31,57);image.ForeColor=Color.FromArgb(220,245,255);image.BorderStyle=BorderStyle.FixedSingle;
label.BackColor=image.BackColor;label.ForeColor=image.ForeColor;label.BorderStyle=BorderStyle.FixedSingle;
disks.BackColor=image.BackColor;disks.ForeColor=image.ForeColor;mode.BackColor=image.BackColor;mode.ForeColor=image.ForeColor;scheme.BackColor=image.BackColor;scheme.ForeColor=image.ForeColor;
// The default RowStyle is AutoSize, so rows 1 to 8 fit their content and the last, percent-sized
// row gives all remaining height to the log.
log.Dock=DockStyle.Fill;t.Controls.Add(log,0,9);t.SetColumnSpan(log,3);while(t.RowStyles.Count<9)t.RowStyles.Add(new RowStyle());t.RowStyles.Add(new RowStyle(SizeType.Percent,100));
Controls.Add(t);
timer.Tick+=(s,e)=>Poll();
// Phase wraps at 90, and each tick forces the header to repaint with the new value.
glow.Tick+=delegate{phase=(phase+1)%90;hero.Phase=phase;hero.Invalidate();};
glow.Start();
RefreshDisks();
}
/// <summary>
/// A file name containing windows, in any case, switches the mode to Windows-Installer; otherwise
/// the current mode stays.
/// </summary>
void Pick(){using(var d=new OpenFileDialog{Filter="Abbilder|*.iso;*.img;*.raw|Alle Dateien|*.*"})if(d.ShowDialog()==DialogResult.OK){image.Text=d.FileName;if(Path.GetFileName(d.FileName).ToLower().Contains("windows"))mode.SelectedIndex=1;}}
/// <summary>
/// Wraps the script in double quotes, escaping inner quotes with backslashes, and reads stdout and
/// stderr fully before waiting; a nonzero exit throws with the stderr text, otherwise trimmed
/// stdout is returned.
/// </summary>
static string PS(string s){
	var p=Process.Start(new ProcessStartInfo("powershell.exe","-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \""+s.Replace("\"","\\\"")+"\"")
	{UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true});
	string o=p.StandardOutput.ReadToEnd(),e=p.StandardError.ReadToEnd();p.WaitForExit();
	if(p.ExitCode!=0)throw new Exception(e);
	return o.Trim();
}
void RefreshDisks(){
 disks.Items.Clear();
 try{
  // Lists only USB disks that are neither boot nor system disks, one line each as number|name|size
  // in GB, such as 3|Stick|14.9; the whole line becomes the combo item, and StartJob splits it on
  // | to get the number.
  foreach(var l in PS("Get-Disk | ? {$_.BusType -eq 'USB' -and !$_.IsBoot -and !$_.IsSystem} | % { '{0}|{1}|{2}' -f $_.Number,$_.FriendlyName,[math]::Round($_.Size/1GB,1) }").Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries))disks.Items.Add(l);
  if(disks.Items.Count>0)disks.SelectedIndex=0;
 }catch(Exception e){status.Text="USB-Erkennung fehlgeschlagen: "+e.Message;}
}
void StartJob(){
 if(!File.Exists(image.Text)||disks.SelectedItem==null){MessageBox.Show("ISO/IMG und Ziel-USB auswählen.","ZALTELOR");return;}
 string d=disks.SelectedItem.ToString();
 if(MessageBox.Show("ALLE Daten auf Datenträger "+d.Split('|')[0]+" werden gelöscht. Fortfahren?","ZALTELOR",MessageBoxButtons.OKCancel,MessageBoxIcon.Warning)!=DialogResult.OK)return;
 // Scheme keeps the display text, later tested with StartsWith GPT. The log gets a unique GUID
 // name in the temp folder, and the job and done files are derived from it by suffix.
 var j=new Job{Image=Path.GetFullPath(image.Text),Disk=int.Parse(d.Split('|')[0]),Mode=mode.SelectedIndex==1?"Windows":"Raw",Scheme=(string)scheme.SelectedItem,Label=label.Text,Bypass=bypass.Checked,
 	Log=Path.Combine(Path.GetTempPath(),"zaltelor-"+Guid.NewGuid()+".log")};j.Done=j.Log+".done";
 Write(j.Log+".job",j);
 // runas with shell execute brings up the elevation prompt, and declining it throws into the
 // catch. The log and done paths and the timer are set only after the worker has been started.
 try{Process.Start(new ProcessStartInfo(Application.ExecutablePath,"--worker \""+j.Log+".job\""){Verb="runas",UseShellExecute=true});logFile=j.Log;doneFile=j.Done;File.WriteAllText(logFile,"");status.Text="●  SCHREIBVORGANG LÄUFT …";timer.Start();}
 catch{status.Text="Administratorfreigabe abgebrochen.";}
}
/// <summary>
/// Each tick reloads the whole log, opened with write sharing so that the worker's appends go on,
/// and scrolls to the end. Errors such as the worker still writing the done file are ignored and
/// retried on the next tick.
/// </summary>
void Poll(){try{if(File.Exists(logFile)){using(var s=new StreamReader(new FileStream(logFile,FileMode.Open,FileAccess.Read,FileShare.ReadWrite)))log.Text=s.ReadToEnd();log.SelectionStart=log.TextLength;log.ScrollToCaret();}if(File.Exists(doneFile)){timer.Stop();status.Text=File.ReadAllText(doneFile);MessageBox.Show(status.Text,"ZALTELOR");}}catch{}}
/// <summary>
/// Shared flat blue look for the two side buttons.
/// </summary>
static void StyleButton(Button b){
b.BackColor=Color.FromArgb(13,63,118);
b.ForeColor=Color.FromArgb(220,248,255);
b.FlatStyle=FlatStyle.Flat;
b.FlatAppearance.BorderColor=Color.FromArgb(45,190,255);
b.FlatAppearance.MouseOverBackColor=Color.FromArgb(15,100,175);
b.Font=new Font("Segoe UI",8.5f,FontStyle.Bold);
}

/// <summary>
/// Eight lines in fixed order; Image and Label are Base64 of UTF-8, so characters such as line
/// breaks in them cannot shift the line layout Read depends on.
/// </summary>
static void Write(string p,Job j){File.WriteAllLines(p,new[]{Convert.ToBase64String(Encoding.UTF8.GetBytes(j.Image)),j.Disk.ToString(),j.Mode,j.Scheme,Convert.ToBase64String(Encoding.UTF8.GetBytes(j.Label)),j.Bypass?"1":"0",j.Log,j.Done});}
static Job Read(string p){var lines=File.ReadAllLines(p);return new Job{Image=Encoding.UTF8.GetString(Convert.FromBase64String(lines[0])),Disk=int.Parse(lines[1]),Mode=lines[2],Scheme=lines[3],Label=Encoding.UTF8.GetString(Convert.FromBase64String(lines[4])),Bypass=lines[5]=="1",Log=lines[6],Done=lines[7]};}
/// <summary>
/// Opens and closes the log on every call, so the form can read it between appends.
/// </summary>
static void Out(Job j,string s){File.AppendAllText(j.Log,s+Environment.NewLine);}
/// <summary>
/// Logs the command line, then the combined output; robocopy uses exit codes 1 to 7 for successful
/// copies, so only 8 and above count as failure for it, and any nonzero code fails other tools.
/// </summary>
static void Cmd(Job j,string file,string args){Out(j,file+" "+args);var p=Process.Start(new ProcessStartInfo(file,args){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true});Out(j,p.StandardOutput.ReadToEnd()+p.StandardError.ReadToEnd());p.WaitForExit();if(p.ExitCode!=0&&!(file=="robocopy.exe"&&p.ExitCode<8))throw new Exception(file+" fehlgeschlagen.");}
/// <summary>
/// Checks the disk again, since its number comes from a file, before anything is erased. On success
/// or any caught exception a done file is written, which stops the form's polling.
/// </summary>
static void Worker(Job j){try{PS("$d=Get-Disk -Number "+j.Disk+"; if($d.BusType -ne 'USB' -or $d.IsBoot -or $d.IsSystem){throw 'Ungültiger Zieldatenträger'}"); if(j.Mode=="Raw")Raw(j);else Windows(j);File.WriteAllText(j.Done,"Boot-Stick erfolgreich erstellt.");}catch(Exception e){Out(j,"FEHLER: "+e.Message);File.WriteAllText(j.Done,"Fehler: "+e.Message);}}
static void Diskpart(Job j,params string[] lines){var f=Path.GetTempFileName();File.WriteAllLines(f,lines);Cmd(j,"diskpart.exe","/s \""+f+"\"");File.Delete(f);}
/// <summary>
/// Drops control and whitespace characters except the plain space, which becomes an underscore,
/// then cuts to 11 characters: My USB Stick becomes My_USB_Stic; null gives an empty label.
/// </summary>
static string FatLabel(string s){var sb=new StringBuilder();foreach(char c in s??"")if(!char.IsControl(c)&&!char.IsWhiteSpace(c)||c==' ')sb.Append(c==' '?'_':c);string v=sb.ToString();return v.Substring(0,Math.Min(11,v.Length));}
static void Raw(Job j){
 // The disk is cleaned and taken offline so no volume on it is mounted while the raw handle
 // writes.
 Diskpart(j,"select disk "+j.Disk,"attributes disk clear readonly","clean","offline disk");
 // Copies in 4 MiB chunks and logs a percentage after each, e.g. 8 MiB of a 16 MiB image gives 50;
 // an empty image skips the loop, so no division by zero happens.
 try{using(FileStream src=File.OpenRead(j.Image),dst=new FileStream("\\\\.\\PhysicalDrive"+j.Disk,FileMode.Open,FileAccess.Write,FileShare.None)){byte[] b=new byte[4*1024*1024];int n;long done=0;while((n=src.Read(b,0,b.Length))>0){dst.Write(b,0,n);done+=n;Out(j,"Geschrieben: "+(done*100/src.Length)+"%");}dst.Flush(true);}}
 finally{PS("Set-Disk -Number "+j.Disk+" -IsOffline $false; Update-Disk -Number "+j.Disk);}
}
/// <summary>
/// Mounts the ISO, prepares the stick, copies the files, splits an oversized install.wim and
/// optionally adds an answer file; the image is dismounted in finally, even on failure.
/// </summary>
static void Windows(Job j){
 // Single quotes are doubled for the PowerShell single-quoted path; the drive letter of the first
 // mounted volume becomes the copy source.
 string iso=j.Image.Replace("'","''"),src=PS("Mount-DiskImage -ImagePath '"+iso+"' -PassThru | Get-Volume | select -First 1 -Expand DriveLetter")+":\\";
 try{
  // The partition is created, made active on MBR for BIOS boot, formatted FAT32 and given a letter
  // in one diskpart script, so the next query can find it. diskpart formats no FAT32 volume over
  // 32 GB, so on a larger disk the partition takes 32000 MB.
  Diskpart(j,"select disk "+j.Disk,"attributes disk clear readonly","clean",j.Scheme.StartsWith("GPT")?"convert gpt":"convert mbr","create partition primary"+(long.Parse(PS("(Get-Disk -Number "+j.Disk+").Size"))>32000L<<20?" size=32000":""),j.Scheme.StartsWith("GPT")?"rem":"active","format fs=fat32 quick label="+FatLabel(j.Label),"assign");
  // The drive letter given by assign is read back from the first volume on the target disk.
  string dst=PS("(Get-Partition -DiskNumber "+j.Disk+" | Get-Volume | select -First 1 -Expand DriveLetter)")+":\\";
  string wim=Path.Combine(src,"sources","install.wim");
  // FAT32 cannot hold a file of 4 GiB (4294967296 bytes) or more, so a larger install.wim is left
  // out here and split in the next step.
  Cmd(j,"robocopy.exe","\""+src+"\\\" \""+dst+"\\\" /E /R:1 /W:1"+(File.Exists(wim)&&new FileInfo(wim).Length>4294967296L?" /XF install.wim":""));
  // dism writes install.swm pieces of at most 3800 MB, which Windows Setup accepts in place of
  // install.wim.
  if(File.Exists(wim)&&new FileInfo(wim).Length>4294967296L)Cmd(j,"dism.exe","/Split-Image /ImageFile:\""+wim+"\" /SWMFile:\""+Path.Combine(dst,"sources","install.swm")+"\" /FileSize:3800");
  // Windows Setup reads autounattend.xml from the stick root; in the windowsPE pass these commands
  // set the LabConfig values that skip the TPM, Secure Boot and RAM checks, for amd64 setups only.
  if(j.Bypass)File.WriteAllText(Path.Combine(dst,"autounattend.xml"),@"<unattend xmlns=""urn:schemas-microsoft-com:unattend"" xmlns:wcm=""http://schemas.microsoft.com/WMIConfig/2002/State""><settings pass=""windowsPE""><component name=""Microsoft-Windows-Setup"" processorArchitecture=""amd64"" publicKeyToken=""31bf3856ad364e35"" language=""neutral"" versionScope=""nonSxS""><RunSynchronous><RunSynchronousCommand wcm:action=""add""><Order>1</Order><Path>reg add HKLM\SYSTEM\Setup\LabConfig /v BypassTPMCheck /t REG_DWORD /d 1 /f</Path></RunSynchronousCommand><RunSynchronousCommand wcm:action=""add""><Order>2</Order><Path>reg add HKLM\SYSTEM\Setup\LabConfig /v BypassSecureBootCheck /t REG_DWORD /d 1 /f</Path></RunSynchronousCommand><RunSynchronousCommand wcm:action=""add""><Order>3</Order><Path>reg add HKLM\SYSTEM\Setup\LabConfig /v BypassRAMCheck /t REG_DWORD /d 1 /f</Path></RunSynchronousCommand></RunSynchronous></component></settings></unattend>");
 }finally{PS("Dismount-DiskImage -ImagePath '"+iso+"'");}
}}
