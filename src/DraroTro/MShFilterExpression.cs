/*
 * Holds one node of a filter expression tree and evaluates it against the current selections of
 * incoming dictionaries. A node is either an operation over the child nodes in ExprArg (ExprType
 * 0) or a leaf: a fixed value, a dictionary element parameter, stored data, or sheet data through
 * QDR. FilterExpressionInit must run on the root first. It binds the model, the incoming
 * dictionaries and one shared MShError to every node, and it resolves dictionary indexes and
 * precomputed values. Result then walks the tree recursively, passing one selection index per
 * incoming dictionary down to the leaves. Validation, type checking, Russian descriptions, deep
 * cloning and code remapping reuse the same tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ElveBex.MSHData;

namespace ElveBex.DraroTro
{
	/// <summary>
	/// Public properties hold the stored definition; fields marked [NonSerialized] hold runtime
	/// state that FilterExpressionInit and GetDimValParInd fill in.
	/// </summary>
	[Serializable]
	public class MShFilterExpression
	{

		//Тип выражения: 
		public int ExprType { get; set; } = -1; //-1 Выражение не определено; 
								   //0 Сложное выражение (операция); 
								   //1 Фиксированное значение;
								   //2 Параметр элемента справочника
								   //3 Ссылка на хранимые данные
								   //4 Ссылка на данные листа

		//Идентификатор операции (обязательный параметр для ExpressionType=0):
		public string OperationID { get; set; } = null;

		//Аргументы операции (Если тип выражения = 0)
		public List<MShFilterExpression> ExprArg { get; set; } = new List<MShFilterExpression>();

		//Значение выражения (если определено; обязательный параметр для FixedExpression)
		public string Value { get; set; } = null;

		//Тип ячейки данных (если Value=null)
		public string ValType { get; set; } = null;

		//Код справочника, к которому относится выражение
		public string DicCode { get; set; } = null;      

		//Номер компонента (измерения) справочника, к которому относится выражение
		public int DimValParInd { get; set; } = 0;

		//Идентификатор атрибута или иерархии, к которому относится выражение:
		public string AttrHierCode { get; set; } = null;

		//Код выбираемых данных
		public string DataCode { get; set; } = null;

		//Ссылка на данные рабочего листа
		public MShMeasureQDR QDR { get; set; } = null;


		/// <summary>
		/// Item1 of ShtDic and WrkBkDic is compared with DicCode, Item2 is used as the current
		/// value and Item3 as the dictionary.
		/// </summary>
		[NonSerialized] public MSHIncomeDics IncomeDics;

		/// <summary>
		/// Read by GetDimValParInd and GetExprDesc for stored data, so both need
		/// FilterExpressionInit to have run first.
		/// </summary>
		[NonSerialized] private MShFullModel FModel = null;
		/// <summary>
		/// -1 means the dictionary was not found, 10 means the sheet dictionary, 11 means the
		/// workbook dictionary, and any other value is a position in IncomeDics.IncomeDics.
		/// </summary>
		[NonSerialized] public int DicIndInit = 0;
		/// <summary>
		/// Only copied by Copy; nothing else in this class reads it.
		/// </summary>
		[NonSerialized] public string __GUID = null;
		/// <summary>
		/// Filled during init by the TryGetValue on DataCode for ExprType 3.
		/// </summary>
		[NonSerialized] public MShData __Data = null;
		/// <summary>
		/// Precomputed in init for stored data of DataType 0 that is bound to a dictionary; case 3
		/// of Result returns it unchanged.
		/// </summary>
		[NonSerialized] public object __DataDimParRes = null;
		/// <summary>
		/// The same instance is handed to every child in init, so the first error raised anywhere
		/// in the tree is visible at the root.
		/// </summary>
		[NonSerialized] public MShError ExprEr = null;
		[NonSerialized] private bool StopAfterErrors = false;
		/// <summary>
		/// Number of incoming dictionaries; it decides how many tuple items the tuple overload of
		/// Result passes on.
		/// </summary>
		[NonSerialized] private int NDics = 0;
		/// <summary>
		/// Loaded lazily by GetDimValParInd from DicCode; CheckArgs reads a child's value right
		/// after calling that child's GetDimValParInd.
		/// </summary>
		[NonSerialized] private MShDictionary __Dic = null;

		/// <summary>
		/// All defaults come from the property initializers; runtime context is attached later by
		/// FilterExpressionInit.
		/// </summary>
		public MShFilterExpression()
		{
		}

		/// <summary>
		/// Must be called on the root before Result; it then recurses into ExprArg so every node
		/// gets the same context and error object.
		/// </summary>
		public void FilterExpressionInit(MShFullModel FMdl, MSHIncomeDics IncomeDics, MShError Err, bool StopAfterErrors = false)
		{
			FModel = FMdl;
			this.IncomeDics = IncomeDics;
			// The IncomeDics argument is dereferenced here, so it must not be null even when it
			// contains no dictionaries.
			this.NDics = IncomeDics.IncomeDics is null ? 0 : this.IncomeDics.IncomeDics.Count();

			// Clears the error code on each init, so a re-initialised tree starts with no recorded
			// error.
			ExprEr = Err is null ? new MShError() : Err;
			ExprEr.ErrCode = 0;
			this.StopAfterErrors = StopAfterErrors;

			if (this.IncomeDics.IncomeDics != null && DicCode != null)
			{
				// Matches DicCode against the sheet dictionary first, then the workbook
				// dictionary, then the list. For example, a DicCode that is third in the list
				// gives DicIndInit 2.
				if (this.IncomeDics.ShtDic.Item1 != null && this.IncomeDics.ShtDic.Item1.Equals(DicCode))
					DicIndInit = 10;
				else if (this.IncomeDics.WrkBkDic.Item1 != null && this.IncomeDics.WrkBkDic.Item1.Equals(DicCode))
					DicIndInit = 11;
				else
				{
					int index;
					DicIndInit = (index = this.IncomeDics.IncomeDics.FindIndex(x => x.ObjCode.Equals(DicCode))) < 0 ? -1 : index;
				}
			}
			else
				DicIndInit = -1;

			// For ExprType 3, the TryGetValue in the first condition fills __Data even when that
			// branch fails. The second branch depends on this: DataType 0 data bound to this
			// dictionary with DimValParInd > 0 has its result precomputed from the stored value's
			// position and code. For ExprType 4, the measure's attribute values 5 and 2 serve as
			// the sheet key and area code, and QDR is initialised only when that area has ArData.
			int Ind, ArInd;
			if (ExprType == 3 && DataCode != null && FModel.Model.Data.TryGetValue(DataCode, out __Data) && __Data.DataType == 2 && __Data.DataTable != null && QDR != null)
				QDR.MeasureQDRInit(FModel, IncomeDics);
			else if (ExprType == 3 && __Data != null && __Data.DataType == 0 && __Data.DicCode != null && __Data.DicCode.Equals(DicCode) && DimValParInd > 0 && FModel.Model.Dictionaries.TryGetValue(__Data.DicCode, out MShDictionary Dic) && ((Ind = Dic.Values.FindIndex(v => v.ValCode.Equals(__Data.Value))) >= 0))
				__DataDimParRes = GetDVResult(Dic, Dic.Values[Ind], (Ind, Dic.Values[Ind].ValCode));
			else if (ExprType == 4 && QDR != null && QDR.MeasCode != null && ((Ind = FModel.Model.Measures.Values.FindIndex(dv => dv.ValCode.Equals(QDR.MeasCode))) >= 0) && FModel.Sheets.TryGetValue(Convert.ToString(FModel.Model.Measures.Values[Ind].AttrVals[5]), out var st) &&  (ArInd = st.Item1.Areas.FindIndex(ar=>ar.ObjCode.Equals(Convert.ToString(FModel.Model.Measures.Values[Ind].AttrVals[2])))) >= 0)
				if (st.Item1.Areas[ArInd].ExecData != null && st.Item1.Areas[ArInd].ExecData.ArData != null)
					QDR.MeasureQDRInit(FModel, IncomeDics);
			// Children get the same model, dictionaries, shared ExprEr and StopAfterErrors flag.
			if (ExprArg != null)
				foreach (var x in ExprArg)
					x.FilterExpressionInit(FModel, IncomeDics, ExprEr, StopAfterErrors);
		}

		/// <summary>
		/// Each SelStInd element is a status index for the incoming dictionary at the same position
		/// in IncomeDics.IncomeDics. The result is null when evaluation is skipped, the operation
		/// is unknown, or an exception occurs.
		/// </summary>
		public object Result(params int[] SelStInd)
		{
			object Res = null;
			// When StopAfterErrors is set and an error is already recorded, the node returns null
			// without evaluating.
			if (ExprEr == null || !StopAfterErrors || ExprEr.ErrCode == 0)
			{
				try
				{
					switch (ExprType)
					{
						case 0:
							// An OperationID not listed here leaves Res null.
							switch (OperationID)
							{
								case "AND":
									Res = OpAND(SelStInd);
									break;
								case "OR":
									Res = OpOR(SelStInd);
									break;
								case "EQ":
									Res = OpEQ(SelStInd);
									break;
								case "NE":
									Res = OpNE(SelStInd);
									break;
								case "LT":
									Res = OpLT(SelStInd);
									break;
								case "LE":
									Res = OpLE(SelStInd);
									break;
								case "GT":
									Res = OpGT(SelStInd);
									break;
								case "GE":
									Res = OpGE(SelStInd);
									break;
								case "IDENTICAL":
									Res = OpIdentical(SelStInd);
									break;
								case "NONEIDENTICAL":
									Res = OpNoneIdentical(SelStInd);
									break;
								case "CONSIST":
									Res = OpConsist(SelStInd);
									break;
								case "STARTWITH":
									Res = OpStartWith(SelStInd);
									break;
								case "ENDWITH":
									Res = OpEndWith(SelStInd);
									break;
								case "SUM":
									Res = OpSum(SelStInd);
									break;
								case "MINUS":
									Res = OpMinus(SelStInd);
									break;
								case "MULTIPLY":
									Res = OpMultiply(SelStInd);
									break;
								case "DIVIDE":
									Res = OpDivide(SelStInd);
									break;
								case "NOT":
									Res = OpNot(SelStInd);
									break;
								case "ISNULL":
									Res = OpIsNull(SelStInd);
									break;
								case "INLIST":
									Res = OpInList(SelStInd);
									break;
							}
							break;
						case 1:
							// Returns the raw string; numeric and boolean conversion is done by
							// ArithmeticResult or the calling operation.
							Res = Value;
							break;
						case 2:
							if (IncomeDics.IncomeDics != null && DicIndInit >= 0)
							{
								MShDictionary Dic;
								MShDicValue DV;
								// The workbook (11) and sheet (10) dictionaries supply their
								// current value directly. A list dictionary reads status
								// SelStInd[DicIndInit] of its selection, so DicIndInit 1 with
								// SelStInd {4, 7} uses Status[7].
								if (DicIndInit == 11)
								{
									DV = IncomeDics.WrkBkDic.Item2;
									Dic = IncomeDics.WrkBkDic.Item3;
								}
								else if (DicIndInit == 10)
								{
									DV = IncomeDics.ShtDic.Item2;
									Dic = IncomeDics.ShtDic.Item3;
								}
								else if (IncomeDics.IncomeDics.Count() > DicIndInit)
									(Dic, DV) = (IncomeDics.IncomeDics[DicIndInit], IncomeDics.IncomeDics[DicIndInit].GetDicVal(IncomeDics.IncomeDicsSels[DicIndInit].Status[SelStInd[DicIndInit]]));
								else
									(Dic, DV) = (null, null);

								if (DV != null && Dic != null)
								{
									// Only for parameter 1 is a real (index, code) pair built:
									// found by code for the sheet or workbook dictionary, or taken
									// from the selection status otherwise. Every other parameter
									// gets (0, null), which GetDVResult ignores.
									Res = GetDVResult(Dic, DV, DimValParInd == 1 ? ((DicIndInit == 10 || DicIndInit == 11) ? (Dic.Values.FindIndex(v => v.ValCode.Equals(DV.ValCode)), DV.ValCode) : IncomeDics.IncomeDicsSels[DicIndInit].Status[SelStInd[DicIndInit]]) : (0, null));
								}
							}
							break;
						case 3:
							if (__Data != null)
							{
								if (__Data.DataType == 0)
								{
									// Dictionary-bound stored data returns the value computed in
									// init rather than re-reading the data.
									if (__Data.DicCode != null && DimValParInd > 0)
										Res = __DataDimParRes;
									else
										Res = __Data.GetValue();
								}
								else if (__Data.DataType == 2 && __Data.DataTable != null && QDR != null)
									Res = QDR.GetQDRValue(SelStInd);
							}
							break;
						case 4:
							if (QDR != null)
								Res = QDR.GetQDRValue(SelStInd);
							break;
					}
				}
				catch (Exception e)
				{
					// Only the first exception is recorded, with code 4001. Later ones are
					// swallowed, and this node returns whatever Res held, normally null.
					if (ExprEr != null && ExprEr.ErrCode == 0)
					{
						ExprEr.ErrCode = 4001;
						ExprEr.ErrMessage = e.Message;
					}
				}
			}
			return Res;
		}

		/// <summary>
		/// Decodes the parameter range: 0 gives the code, 1 gives the index via GetDicValInd, and
		/// 1000+ gives an attribute value. 2000+ tests whether the value is a node among selected
		/// values, 3000+ tests the same across the whole dictionary, 4000+ gives the parent code
		/// and 5000+ the parent's parent. A negative parameter yields null.
		/// </summary>
		private object GetDVResult(MShDictionary Dic, MShDicValue DV, (int, string) SelStatusVal)
		{
			object Res = null;
			if (DV != null && Dic != null)
			{
				int HierInd = -1;
				string VCode;
				MShDicValue DV1;
				// The local copy shadows the field; GetDimValParInd may already have rewritten the
				// field from AttrHierCode.
				int AttrInd = -1, DimValParInd = GetDimValParInd();
				if (DimValParInd >= 2000)
				{
					// For example, 4002 becomes hierarchy 2, and 5001 becomes hierarchy 1.
					HierInd = DimValParInd >= 5000 ? DimValParInd - 5000 : DimValParInd >= 4000 ? DimValParInd - 4000 : DimValParInd >= 3000 ? DimValParInd - 3000 : DimValParInd - 2000;
					if (HierInd >= 0)
					{
						// A code naming a different hierarchy wins over the stored index, and the
						// hierarchy is searched again by ObjCode or FormulaIdent.
						if (AttrHierCode != null && !AttrHierCode.Equals(Dic.HierList[HierInd].ObjCode) && !AttrHierCode.Equals(Dic.HierList[HierInd].FormulaIdent))
							HierInd = Dic.HierList.FindIndex(h => h.ObjCode.Equals(AttrHierCode) || h.FormulaIdent.Equals(AttrHierCode));
						if (HierInd >= 0)
						{
							// Item2 of the hierarchy link is the parent code used by the 4000 and
							// 5000 ranges.
							VCode = DV.HierLinks[HierInd].Item2;
							if (DimValParInd >= 5000)
							{
								// Looks up the parent's own entry with the pair (-1, code) and
								// returns that entry's parent code for the same hierarchy.
								if (VCode != null && (DV1 = Dic.GetDicVal((-1, VCode))) != null)
								{
									Res = DV1.HierLinks[HierInd].Item2;
								}
							}
							else if (DimValParInd >= 4000)
								Res = VCode;
							else if (DimValParInd >= 3000)
								Res = Dic.Values.FindIndex(v => DV.ValCode.Equals(v.HierLinks[HierInd].Item2)) >= 0;
							else if (DimValParInd >= 2000 && DicIndInit >= 0)
								Res = IncomeDics.IncomeDicsSels[DicIndInit].Status.FindIndex(st => DV.ValCode.Equals(Dic.Values[st.Item1].HierLinks[HierInd].Item2)) >= 0;
						}
					}
					else
					{
						if (DimValParInd >= 2000 && DimValParInd<4000)
							Res = false;
						else
							Res = null;
					}
				}
				else if (DimValParInd >= 1000)
				{
					// For example, 1003 reads AttrVals[3], unless AttrHierCode points to another
					// attribute.
					AttrInd = DimValParInd - 1000;
					if (AttrInd >= 0)
					{
						if (AttrHierCode != null && !AttrHierCode.Equals(Dic.AttrList[AttrInd].ObjCode) && !AttrHierCode.Equals(Dic.AttrList[AttrInd].FormulaIdent))
							AttrInd = Dic.AttrList.FindIndex(a => AttrHierCode.Equals(a.ObjCode));
						if (AttrInd >= 0)
						{
							Res = DV.AttrVals[AttrInd];
							// DATE attributes become OLE Automation doubles so the comparison
							// operations can treat them as numbers.
							if (Res != null && Dic.AttrList[AttrInd].ObjectValType != null && Dic.AttrList[AttrInd].ObjectValType.Equals("DATE") && Res is DateTime)
								Res = ((DateTime)Res).ToOADate();
						}
					}
					else
						Res = null;
				}
				else if (DimValParInd == 1 && SelStatusVal.Item1 >= 0 && SelStatusVal.Item2 != null)
					Res = Dic.GetDicValInd(SelStatusVal);
				else if (DimValParInd == 0)
					Res = DV.ValCode;
			}
			return Res;
		}

		/// <summary>
		/// Passes the first NDics tuple items as selection indexes. NDics 0 or above 5 calls Result
		/// with an empty array.
		/// </summary>
		public object Result((int, int, int, int, int) Hd_val)
		{
			if (NDics == 1)
				return Result(Hd_val.Item1);
			else if (NDics == 2)
				return Result(Hd_val.Item1, Hd_val.Item2);
			else if (NDics == 3)
				return Result(Hd_val.Item1, Hd_val.Item2, Hd_val.Item3);
			else if (NDics == 4)
				return Result(Hd_val.Item1, Hd_val.Item2, Hd_val.Item3, Hd_val.Item4);
			else if (NDics == 5)
				return Result(Hd_val.Item1, Hd_val.Item2, Hd_val.Item3, Hd_val.Item4, Hd_val.Item5);
			return Result();
		}

		/// <summary>
		/// A child result converts through Convert.ToBoolean, where null is false. An empty
		/// argument list yields true, because All holds on no elements.
		/// </summary>
		private bool OpAND(params int[] Vals)
		{
			return ExprArg !=null && ExprArg.All(x => Convert.ToBoolean(x.Result(Vals)));
		}

		/// <summary>
		/// An empty argument list yields false.
		/// </summary>
		private bool OpOR(params int[] SelStInd)
		{
			return ExprArg != null && ExprArg.Any(x => Convert.ToBoolean(x.Result(SelStInd)));
		}
		/// <summary>
		/// Compares the first two arguments as doubles and ignores any extra ones. Null converts to
		/// 0, so a null result equals a literal 0. A non-numeric string throws inside this node's
		/// Result try block, is recorded as 4001, and makes this node return null.
		/// </summary>
		private bool OpEQ(params int[] SelStInd)
		{
			return ExprArg != null && ExprArg.Count() >= 2 && ExprArg[0].ArithmeticResult(SelStInd) == ExprArg[1].ArithmeticResult(SelStInd);
		}

		private bool OpNE(params int[] SelStInd)
		{
			return ExprArg != null && ExprArg.Count() >= 2 && ExprArg[0].ArithmeticResult(SelStInd) != ExprArg[1].ArithmeticResult(SelStInd);
		}

		private bool OpLT(params int[] SelStInd)
		{
			return ExprArg != null && ExprArg.Count() >= 2 && ExprArg[0].ArithmeticResult(SelStInd) < ExprArg[1].ArithmeticResult(SelStInd);
		}
		private bool OpLE(params int[] SelStInd)
		{
			return ExprArg != null && ExprArg.Count() >= 2 && ExprArg[0].ArithmeticResult(SelStInd) <= ExprArg[1].ArithmeticResult(SelStInd);
		}
		private bool OpGT(params int[] SelStInd)
		{
			return ExprArg != null && ExprArg.Count() >= 2 && ExprArg[0].ArithmeticResult(SelStInd) > ExprArg[1].ArithmeticResult(SelStInd);
		}
		private bool OpGE(params int[] SelStInd)
		{
			return ExprArg != null && ExprArg.Count() >= 2 && ExprArg[0].ArithmeticResult(SelStInd) >= ExprArg[1].ArithmeticResult(SelStInd);
		}
		/// <summary>
		/// Requires exactly one argument; otherwise it returns false.
		/// </summary>
		private bool OpNot(params int[] SelStInd)
		{
			return ExprArg != null && ExprArg.Count() == 1 && !Convert.ToBoolean(ExprArg[0].Result(SelStInd));
		}
		/// <summary>
		/// Also true when the child failed and returned null.
		/// </summary>
		private bool OpIsNull(params int[] SelStInd)
		{
			return ExprArg != null && ExprArg.Count() == 1 && ExprArg[0].Result(SelStInd)==null;
		}
		/// <summary>
		/// Compares text forms ordinally; Convert.ToString turns null into an empty string, so null
		/// matches "".
		/// </summary>
		private bool OpIdentical(params int[] SelStInd)
		{
			return ExprArg != null && ExprArg.Count() >= 2 && Convert.ToString(ExprArg[0].Result(SelStInd)).Equals(Convert.ToString(ExprArg[1].Result(SelStInd)));
		}
		private bool OpNoneIdentical(params int[] SelStInd)
		{
			return ExprArg != null && ExprArg.Count() >= 2 && !Convert.ToString(ExprArg[0].Result(SelStInd)).Equals(Convert.ToString(ExprArg[1].Result(SelStInd)));
		}
		/// <summary>
		/// Contains is ordinal; with an empty second argument it is always true.
		/// </summary>
		private bool OpConsist(params int[] SelStInd)
		{
			return ExprArg != null && ExprArg.Count() >= 2 && Convert.ToString(ExprArg[0].Result(SelStInd)).Contains(Convert.ToString(ExprArg[1].Result(SelStInd)));
		}
		/// <summary>
		/// StartsWith and EndsWith with a string argument compare using the current culture.
		/// </summary>
		private bool OpStartWith(params int[] SelStInd)
		{
			return ExprArg != null && ExprArg.Count() >= 2 && Convert.ToString(ExprArg[0].Result(SelStInd)).StartsWith(Convert.ToString(ExprArg[1].Result(SelStInd)));
		}
		private bool OpEndWith(params int[] SelStInd)
		{
			return ExprArg != null && ExprArg.Count() >= 2 && Convert.ToString(ExprArg[0].Result(SelStInd)).EndsWith(Convert.ToString(ExprArg[1].Result(SelStInd)));
		}

		private bool IsNode(MShDictionary Dic, string DVCode, int HierInd)
		{
			return HierInd >= 0 && Dic.Values.FindIndex(v => DVCode.Equals(v.HierLinks[HierInd].Item2)) >= 0;
		}

		/// <summary>
		/// Adds every argument; an empty list gives 0.
		/// </summary>
		private double OpSum(params int[] SelStInd)
		{
			return ExprArg != null ? ExprArg.Sum(x => x.ArithmeticResult(SelStInd)) : 0;
		}

		private double OpMinus(params int[] SelStInd)
		{
			return ExprArg != null && ExprArg.Count() >= 2 ? ExprArg[0].ArithmeticResult(SelStInd) - ExprArg[1].ArithmeticResult(SelStInd) : 0;
		}

		private double OpMultiply(params int[] SelStInd)
		{
			return ExprArg != null && ExprArg.Count() >= 2 ? ExprArg[0].ArithmeticResult(SelStInd) * ExprArg[1].ArithmeticResult(SelStInd) : 0;
		}

		/// <summary>
		/// Double division, so a zero divisor gives infinity or NaN rather than an exception.
		/// </summary>
		private double OpDivide(params int[] SelStInd)
		{
			return ExprArg != null && ExprArg.Count() >= 2 ? ExprArg[0].ArithmeticResult(SelStInd) / ExprArg[1].ArithmeticResult(SelStInd) : 0;
		}

		/// <summary>
		/// Splits the second argument on ';', ',' and newline and looks for an exact match with no
		/// trimming. For example, "a; b" contains " b", so the value "b" is not found.
		/// </summary>
		private bool OpInList(params int[] SelStInd)
		{
			if (ExprArg != null && ExprArg.Count() >= 2 && ExprArg[0] != null && ExprArg[0].Result(SelStInd) != null && ExprArg[1] != null && ExprArg[1].Result(SelStInd) != null)
			{
				char[] Dlm = { ';', ',', '\n' };
				return Convert.ToString(ExprArg[1].Result(SelStInd)).Split(Dlm).Contains(Convert.ToString(ExprArg[0].Result(SelStInd)));
			}
			else
				return false;
		}

		//Функция возвращает русскоязычное описание выражения, основанное на содержимом словарей
		public string GetExprDesc(MShModel Model)
		{
			// Builds a Russian label for this single node and does not describe its children.
			string Desc = null;
			int VInd;
			// May rewrite DimValParInd from AttrHierCode before the ranges are decoded.
			int DimValParInd = GetDimValParInd();
			switch (ExprType)
			{
				case 0:
					if (OperationID != null && ((VInd = MSHFixesValues.ExprOperationList.FindIndex(x => x.ObjCode.Equals(OperationID))) >= 0))
						Desc = "Операция: " + MSHFixesValues.ExprOperationList[VInd].ObjName;
					break;
				case 1:
					Desc = "Фиксированное значение: " + Convert.ToString(Value);
					break;
				case 2:
					// Requires DicIndInit from init; 10 and 11 map to the sheet and workbook
					// dictionaries as in Result.
					if (IncomeDics != null && DicIndInit >= 0)
					{
						MShDictionary IDic = DicIndInit == 10 ? IncomeDics.ShtDic.Item3 : DicIndInit == 11 ? IncomeDics.WrkBkDic.Item3 : IncomeDics.IncomeDics[DicIndInit];
						if (DimValParInd == 0)
							Desc = IDic.ObjName + ": Код";
						else if (DimValParInd == 1)
							Desc = IDic.ObjName + ": Номер в справочнике";
						else if (DimValParInd >= 5000)
							Desc = IDic.ObjName + ": Прародитель: " + IDic.HierList[DimValParInd - 5000].ObjName;
						else if (DimValParInd >= 4000)
							Desc = IDic.ObjName + ": Родитель: " + IDic.HierList[DimValParInd - 4000].ObjName;
						else if (DimValParInd >= 3000)
							Desc = IDic.ObjName + ": Признак узлового элемента по справочнику для иерархии: " + IDic.HierList[DimValParInd - 3000].ObjName;
						else if (DimValParInd >= 2000)
							Desc = IDic.ObjName + ": Признак узлового элемента по выборке для иерархии: " + IDic.HierList[DimValParInd - 2000].ObjName;
						else if (DimValParInd >= 1000)
							Desc = IDic.ObjName + ": Атрибут: " + IDic.AttrList[DimValParInd - 1000].ObjName;
						else
							Desc = "";
					}
					else
						Desc = "";
					break;
				case 3:
					// The data is looked up in the Model argument, but its dictionary comes from
					// FModel.
					if (DataCode != null && Model.Data.TryGetValue(DataCode, out MShData Dat))
					{
						Desc = "Данные: " + Dat.ObjName;
						if (Dat.DicCode != null)
						{
							MShDictionary Dic = FModel.Model.Dictionaries[Dat.DicCode];
							if (DimValParInd == 0)
								Desc = Desc + ": " + Dic.ObjName + ": Код";
							else if (DimValParInd == 1)
								Desc = Desc + ": " + Dic.ObjName + ": Номер в справочнике";
							else if (DimValParInd >= 5000)
								Desc = Desc + ": " + Dic.ObjName + ": Прародитель: " + Dic.HierList[DimValParInd - 5000].ObjName;
							else if (DimValParInd >= 4000)
								Desc = Desc + ": " + Dic.ObjName + ": Родитель: " + Dic.HierList[DimValParInd - 4000].ObjName;
							else if (DimValParInd >= 3000)
								Desc = Desc + ": " + Dic.ObjName + ": Признак узлового элемента по справочнику для иерархии: " + Dic.HierList[DimValParInd - 3000].ObjName;
							else if (DimValParInd >= 2000)
								Desc = Desc + ": " + Dic.ObjName + ": Признак узлового элемента по выборке для иерархии: " + Dic.HierList[DimValParInd - 2000].ObjName;
							else if (DimValParInd >= 1000)
								Desc = Desc + ": " + Dic.ObjName + ": Атрибут: " + Dic.AttrList[DimValParInd - 1000].ObjName;
						}
					}
					else
						Desc = "Данные: <>";
					break;
				case 4:
					// Uses the measure's attribute value 1 as its label.
					if (QDR != null && QDR.MeasCode != null && ((VInd = Model.Measures.Values.FindIndex(m => m.ValCode.Equals(QDR.MeasCode))) >= 0))
						Desc = "Показатель листа: " + Model.Measures.Values[VInd].AttrVals[1];
					break;
			}
			return Desc;
		}

		/// <summary>
		/// Checks structure only, without model lookups. Child failures are prefixed with their
		/// 1-based position and operation, so a failing second argument of AND reports "аргумент 2
		/// операции AND: " followed by the child's message.
		/// </summary>
		public bool ValidateSelectionExpression(bool IsRoot, out string ErrMessage)
		{
			ErrMessage = null;
			if (IsRoot && ExprType != 0)
			{
				ErrMessage = "корневое выражение отбора должно быть логической операцией ExprType=0.";
				return false;
			}

			switch (ExprType)
			{
				case 0:
					MShOperand Op = string.IsNullOrWhiteSpace(OperationID) ? null : MSHFixesValues.ExprOperationList.Find(item => string.Equals(item.ObjCode, OperationID, StringComparison.Ordinal));
					if (Op == null)
					{
						ErrMessage = "в выражении задана неизвестная операция '" + (OperationID ?? string.Empty) + "'.";
						return false;
					}
					List<MShFilterExpression> Args = ExprArg ?? new List<MShFilterExpression>();
					// An ArgQuantity above 0 demands an exact count; 0 or less allows any count of
					// one or more.
					if (Op.ArgQuantity > 0 && Args.Count != Op.ArgQuantity)
					{
						ErrMessage = "операция " + Op.ObjCode + " должна содержать " + Convert.ToString(Op.ArgQuantity) + " аргумент(а), фактически: " + Convert.ToString(Args.Count) + ".";
						return false;
					}
					if (Op.ArgQuantity <= 0 && Args.Count == 0)
					{
						ErrMessage = "операция " + Op.ObjCode + " должна содержать хотя бы один аргумент.";
						return false;
					}
					// The root's operation must return BOOL, compared without regard to case.
					if (IsRoot && !string.Equals(Op.ResultType, "BOOL", StringComparison.OrdinalIgnoreCase))
					{
						ErrMessage = "корневое выражение отбора должно возвращать BOOL, операция " + Op.ObjCode + " возвращает " + (Op.ResultType ?? "неопределенный тип") + ".";
						return false;
					}
					for (int i = 0; i < Args.Count; i++)
					{
						MShFilterExpression Arg = Args[i];
						if (Arg == null)
						{
							ErrMessage = "аргумент " + Convert.ToString(i + 1) + " операции " + Op.ObjCode + " не задан.";
							return false;
						}
						if (!Arg.ValidateSelectionExpression(false, out string ChildErrMessage))
						{
							ErrMessage = "аргумент " + Convert.ToString(i + 1) + " операции " + Op.ObjCode + ": " + ChildErrMessage;
							return false;
						}
					}
					return true;
				case 1:
					// Only ValType is checked against the allowed list; Value itself is not
					// inspected.
					if (string.IsNullOrWhiteSpace(ValType)
						|| MSHFixesValues.ExprValueTypeList.FindIndex(item => string.Equals(item.ObjCode, ValType, StringComparison.Ordinal)) < 0)
					{
						ErrMessage = "у фиксированного значения не задан поддерживаемый ValType.";
						return false;
					}
					return true;
				case 2:
					if (string.IsNullOrWhiteSpace(DicCode))
					{
						ErrMessage = "у параметра элемента справочника не задан DicCode.";
						return false;
					}
					if (DimValParInd < 0)
					{
						ErrMessage = "у параметра элемента справочника задан отрицательный DimValParInd.";
						return false;
					}
					// The attribute and hierarchy ranges need AttrHierCode so GetDimValParInd can
					// re-resolve the index.
					if (DimValParInd >= 1000 && string.IsNullOrWhiteSpace(AttrHierCode))
					{
						ErrMessage = "для атрибута или иерархии не задан устойчивый AttrHierCode.";
						return false;
					}
					return true;
				case 3:
					if (string.IsNullOrWhiteSpace(DataCode))
					{
						ErrMessage = "у ссылки на хранимые данные не задан DataCode.";
						return false;
					}
					return true;
				case 4:
					if (QDR == null)
					{
						ErrMessage = "у ссылки на данные листа не задан QDR.";
						return false;
					}
					return true;
				default:
					ErrMessage = "задан неподдерживаемый ExprType=" + Convert.ToString(ExprType) + ".";
					return false;
			}
		}

		/// <summary>
		/// Checks that each direct child's type fits the operation's IsForBool, IsForNumber and
		/// IsForText flags. Returns 0 when it fits, 3006 for a wrong argument count and 3007 for a
		/// type mismatch. Child subtrees are checked only when IsChild is true.
		/// </summary>
		public int CheckArgs(out string ErrMessage, bool IsChild)
		{
			int Res = 0;
			int Ind;
			ErrMessage = null;

			if (ExprType == 0 && OperationID!=null && (MSHFixesValues.ExprOperationList.Find(x => x.ObjCode.Equals(OperationID)) is MShOperand Op))
			{
				if (Op.ArgQuantity > 0 && (Ind = ExprArg.Count()) != Op.ArgQuantity)
				{
					Res = 3006;
					ErrMessage = "У операции неверное количество аргументов";
				}
				else
				{
 					// A break leaves only this loop, keeping the first error found.
 					foreach (MShFilterExpression x in ExprArg)
						if (x.ExprType == 0 && x.OperationID != null) 
						{
							// A child operation returning BOOL needs IsForBool, and one returning
							// NUMBER needs IsForNumber.
							if (MSHFixesValues.ExprOperationList.Find(item => item.ObjCode.Equals(x.OperationID)) is MShOperand Op1 && ((Op1.ResultType == "BOOL" && !Op.IsForBool) || (Op1 != null && Op1.ResultType == "NUMBER" && !Op.IsForNumber)))
							{
								Res = 3007;
								ErrMessage = "Не соответствие типов данных";
								break;
							}
						}
						else if (x.ExprType == 1)
						{
							// Fixed BOOL and NUMBER values are also accepted by text operations.
							if ((x.ValType == "BOOL" && !Op.IsForBool && !Op.IsForText) || (x.ValType == "NUMBER" && !Op.IsForNumber && !Op.IsForText))
							{
								Res = 3007;
								ErrMessage = "Не соответствие типов данных";
								break;
							}
						}
						else if (x.ExprType == 2)
						{
							// GetDimValParInd also loads x.__Dic for the attribute range, which
							// the next check reads. Code (0) needs a text operation and index (1)
							// a numeric one.
							if (((Ind = x.GetDimValParInd()) == 0 && !Op.IsForText) || (Ind == 1 && !Op.IsForNumber))
							{
								Res = 3007;
								ErrMessage = "Не соответствие типов данных";
								break;
							}
							if (Ind >= 1000)
							{
								MShObjectAttributeHierarchy Attr = x.__Dic.AttrList[Ind - 1000];
								// TEXT and RELATION attributes need a text operation; the other
								// listed types are accepted by text operations as well.
								if ((Attr.ObjectValType == "TEXT" && !Op.IsForText) || (Attr.ObjectValType == "RELATION" && !Op.IsForText) || (Attr.ObjectValType == "BOOL" && !Op.IsForBool && !Op.IsForText) || (Attr.ObjectValType == "INTEGER" && !Op.IsForNumber && !Op.IsForText) || (Attr.ObjectValType == "LONG" && !Op.IsForNumber && !Op.IsForText) || (Attr.ObjectValType == "DOUBLE" && !Op.IsForNumber && !Op.IsForText) || (Attr.ObjectValType == "DATE" && !Op.IsForNumber && !Op.IsForText))
								{
									Res = 3007;
									ErrMessage = "Не соответствие типов данных";
									break;
								}
							}
						}
				};
			};

			if (Res == 0 & IsChild)
				foreach (MShFilterExpression Arg in ExprArg)
					if ((Res = Arg.CheckArgs(out ErrMessage, true)) != 0)
						break;
			return Res;
		}

		/// <summary>
		/// Converts the node's result to a double for comparisons and arithmetic, with null
		/// becoming 0.
		/// </summary>
		private double ArithmeticResult(params int[] SelStInd)
		{
			object obj = Result(SelStInd);

			if (obj != null && ExprType == 1 && ValType != null && ValType.Equals("DATE") || (obj != null && ExprType == 3 && __Data !=null && __Data.ValType.Equals("DATE")))
			{
				if (obj is DateTime tmpDate)
					return tmpDate.ToOADate();
				else
					return Convert.ToDouble(obj);
			}
			else if (obj != null && ExprType == 1 && ValType != null && ValType.Equals("BOOL") || (obj != null && ExprType == 3 && __Data != null && __Data.ValType.Equals("BOOL")))
				return Convert.ToDouble(DefaultFunctions.ConvertToType(obj, "BOOL", null, false, out string OldValType));
			else
				return Convert.ToDouble(obj);
		}

		//Получить конечный номер в измерении словаря (если 0...999 - это ключ; 1000...1999 - этоАттрибут
		//2000...2999 - isLeaf для отдельного входящего в процедуру словаря, если нет этого словаря - возвращается -1;
		//3000...3999 - isLeaf (код из другого справочника), согласно спецификации;
		//4000...4999 - родитель (код), согласно спецификации;
		//5000...5999 - прародитель (код), согласно спецификации
		public int GetDimValParInd()
		{
			// Below 1000 the stored value is returned as is.
			if (DimValParInd < 1000)
				return DimValParInd;
			else if (DimValParInd < 2000)
			{
				if (__Dic == null && DicCode != null)
					__Dic = FModel.Model.Dictionaries[DicCode];
				// If AttrHierCode names another attribute, the index is searched again and written
				// back to the field. For example, 1002 with a code matching attribute 5 becomes
				// 1005. No match gives -1, and the field keeps -1.
				if (__Dic != null && AttrHierCode != null && !AttrHierCode.Equals(__Dic.AttrList[DimValParInd - 1000].ObjCode) && !AttrHierCode.Equals(__Dic.AttrList[DimValParInd - 1000].FormulaIdent))
				{
					int Ind = __Dic.AttrList.FindIndex(a => AttrHierCode.Equals(a.FormulaIdent) || AttrHierCode.Equals(a.ObjCode));
					return (DimValParInd = (Ind < 0) ? Ind : 1000 + Ind);
				}
				return DimValParInd;
			}
			else
			{
				if (__Dic == null && DicCode != null)
					__Dic = FModel.Model.Dictionaries[DicCode];
				// Keeps the range base: 3004 gives hierarchy 4, and values of 6000 and above use
				// base 6000.
				int HierInd = DimValParInd <= 2999 ? DimValParInd - 2000 : DimValParInd <= 3999 ? DimValParInd - 3000 : DimValParInd <= 4999 ? DimValParInd - 4000 : DimValParInd <= 5999 ? DimValParInd - 5000 : DimValParInd - 6000;
				if (__Dic != null && AttrHierCode != null && !AttrHierCode.Equals(__Dic.HierList[HierInd].FormulaIdent) && !AttrHierCode.Equals(__Dic.HierList[HierInd].ObjCode))
				{
					int Ind = __Dic.HierList.FindIndex(h => AttrHierCode.Equals(h.FormulaIdent) || AttrHierCode.Equals(h.ObjCode));
					// A re-found hierarchy is written back with the same base, so 4001 resolved to
					// hierarchy 3 becomes 4003.
					return DimValParInd = (Ind < 0 ? Ind : DimValParInd <= 2999 ? 2000 + Ind : DimValParInd <= 3999 ? 3000 + Ind : DimValParInd <= 4999 ? 4000 + Ind : DimValParInd <= 5999 ? 5000 + Ind : 6000 + Ind);
				}
				return DimValParInd;
			}
		}

		/// <summary>
		/// Runtime references such as ExprEr and IncomeDics are shared with the source, while QDR
		/// is cloned. IsSingle true leaves the destination's ExprArg as it was; false deep-clones
		/// the children. StopAfterErrors, __DataDimParRes and __Dic are not copied.
		/// </summary>
		public void Copy(MShFilterExpression ExprDest, bool IsSingle)
		{
			ExprDest.FModel = FModel;
			ExprDest.IncomeDics = IncomeDics;
			ExprDest.DicIndInit = DicIndInit;
			ExprDest.__GUID = __GUID;
			ExprDest.__Data = __Data;
			ExprDest.ExprEr = ExprEr;
			ExprDest.NDics = NDics;

			ExprDest.ExprType = ExprType;
			ExprDest.OperationID = OperationID;
			if(!IsSingle)
				ExprDest.ExprArg = ExprArg == null ? null : ExprArg.Select(a=>a.Clone()).ToList();
			ExprDest.Value = Value;
			ExprDest.ValType = ValType;
			ExprDest.DicCode = DicCode;
			ExprDest.DimValParInd = DimValParInd;
			ExprDest.AttrHierCode = AttrHierCode;
			ExprDest.DataCode=DataCode;
			ExprDest.QDR = QDR != null? QDR.Clone():null;
		}

		/// <summary>
		/// Yields a full deep copy of the subtree that still shares the source's runtime context.
		/// </summary>
		public MShFilterExpression Clone()
		{
			MShFilterExpression Res = new MShFilterExpression();
			Copy(Res, false);
			return Res;
		}

		/// <summary>
		/// Any serialization exception is swallowed and gives null.
		/// </summary>
		public string ToJson()
		{
			string res = null;
			try
			{
				res = JsonConvert.SerializeObject(this);
			}
			catch
			{
			}
			return res;
		}

		/// <summary>
		/// Renames DicCode and AttrHierCode through GnMp, the latter only for the attribute and
		/// hierarchy ranges; MeasMp reaches only QDR. Returns true if anything in the subtree
		/// changed.
		/// </summary>
		public bool ChangeCodes(Dictionary<string, string> GnMp, Dictionary<string, string> MeasMp)
		{
			bool Ch = false;
			if (DicCode != null && GnMp.TryGetValue(DicCode, out string NwCode))
			{
				DicCode = NwCode;
				Ch = true;
			}
			// The non-short-circuit |= ensures every child is processed even after an earlier
			// change.
			foreach (MShFilterExpression x in ExprArg)
				Ch |= x.ChangeCodes(GnMp, MeasMp);
			if (AttrHierCode != null && DimValParInd >= 1000 && GnMp.TryGetValue(AttrHierCode, out NwCode))
			{
				AttrHierCode = NwCode;
				Ch = true;
			}
			if (QDR != null)
				Ch |= QDR.ChangeCodes(GnMp, MeasMp);
			return Ch;
		}
	}
}
