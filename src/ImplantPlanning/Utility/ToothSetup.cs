/*
 * Holds one tooth's planning choice as a serializable record, pairing an FDI tooth number with an
 * implant type and a reconstruction type, with no logic beyond storing them.
 */
using System;
using DentalData;

namespace DentalHelperLib.ImplantPlanning.Utility;

[Serializable()]
public class ToothSetup
{
  public ToothSetup()
  {
  }

  /// <summary>
  /// Any int is accepted; nothing checks that the value is a valid FDI tooth number.
  /// </summary>
  private int _toothNumberFDI;
  public int ToothNumberFDI
  {
    get { return this._toothNumberFDI; }
    set { this._toothNumberFDI = value; }
  }

  private ImplantType _implantType;
  public ImplantType ImplantType
  {
    get { return this._implantType; }
    set { this._implantType = value; }
  }

  private ReconstructionType _reconstructionType;
  public ReconstructionType ReconstructionType
  {
    get { return this._reconstructionType; }
    set { this._reconstructionType = value; }
  }
}
