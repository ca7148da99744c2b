/*
 * Stand-in for the Windows shell's link object (CLSID 00021401-0000-0000-C000-000000000046), which
 * has no COM server off Windows. The build compiles it in place of src/ShellLink.cs where the OS is
 * not Windows. The .lnk it writes is plain text, one value a line: target, working folder,
 * arguments, icon path, icon index, description and show command.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices.ComTypes;

static partial class DesktopShortcut{
 class ShellLink:IShellLinkW,IPersistFile{
  string path="",work="",arguments="",icon="",description="";int iconIndex,showCmd;
  static void Put(StringBuilder to,string value){to.Clear().Append(value);}
  public void GetPath(StringBuilder path,int count,IntPtr data,uint flags){Put(path,this.path);}
  public void GetIDList(out IntPtr list){list=IntPtr.Zero;}
  public void SetIDList(IntPtr list){}
  public void GetDescription(StringBuilder text,int count){}
  public void SetDescription(string text){description=text;}
  public void GetWorkingDirectory(StringBuilder path,int count){Put(path,work);}
  public void SetWorkingDirectory(string path){work=path;}
  public void GetArguments(StringBuilder text,int count){}
  public void SetArguments(string text){arguments=text;}
  public void GetHotkey(out short value){value=0;}
  public void SetHotkey(short value){}
  public void GetShowCmd(out int value){value=0;}
  public void SetShowCmd(int value){showCmd=value;}
  public void GetIconLocation(StringBuilder path,int count,out int index){Put(path,icon);index=iconIndex;}
  public void SetIconLocation(string path,int index){icon=path;iconIndex=index;}
  public void SetRelativePath(string path,uint reserved){}
  public void Resolve(IntPtr window,uint flags){}
  public void SetPath(string path){this.path=path;}
  public void GetClassID(out Guid id){id=Guid.Empty;}
  public int IsDirty(){return 0;}
  public void Load(string file,int mode){
   var v=File.ReadAllLines(file);
   path=v[0];work=v[1];arguments=v[2];icon=v[3];iconIndex=int.Parse(v[4]);description=v[5];showCmd=int.Parse(v[6]);
  }
  public void Save(string file,bool remember){File.WriteAllLines(file,new[]{path,work,arguments,icon,iconIndex.ToString(),description,showCmd.ToString()});}
  public void SaveCompleted(string file){}
  public void GetCurFile(out string file){file=null;}
 }
}
