/*
 * Tags a page class with a program id string, which subclasses inherit.
 */
using System;

/// <summary>
/// 頁面的程式編號 (SYS_PGM.PGM_ID)，ProjBasePage 建構時讀取
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public class ProgramAttribute : Attribute
{
    public string ProgramId { get; private set; }

    public ProgramAttribute(string programId)
    {
        this.ProgramId = programId;
    }
}
