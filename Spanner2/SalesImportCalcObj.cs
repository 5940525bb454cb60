/*
 * Parses a space-stripped arithmetic expression into a binary tree, splitting each node at its
 * first operator outside brackets, so any operand that is itself an expression must be bracketed.
 * The root flattens the tree into a command list, deepest nodes first. Compile turns that list
 * into a routine of (opcode, index, value) tuples, and RunRoutine interprets the routine against
 * one product's sales for one data group. Intermediate results pass between nodes through store
 * slots named by each node's left/right path. RunRoutine returns null until Compile has built a
 * routine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;

namespace Spanner2 {
	public class SalesImportCalcObj {
		public string equation;
		public SalesImportCalcObj lhs;
		public SalesImportCalcObj rhs;
		public string operation;
		public SalesDataInterfaceObj sdi;

		public int level;
		public SalesImportCalcObj parent;
		public string side;

		public bool valid;

		/// <summary>
		/// Sort key for command order: a deeper node always sorts after a shallower one, and a
		/// right node sorts after a left node at the same level, so descending order emits children
		/// before their parent.
		/// </summary>
		public int Index { get { return ((level * 2) + (side == "R" ? 1 : 0)); } }
		/// <summary>
		/// The root has an empty side, so for "(a+b)*2" the node "b" has path "LR" and "2" has "R".
		/// </summary>
		public string PathWay {
			get {
				if (level == 0 || parent == null) return side;
				else return parent.PathWay + side;
			}
		}
		/// <summary>
		/// True only if this node and every node below it parsed successfully.
		/// </summary>
		public bool Valid {
			get {
				if (valid) if (lhs == null || lhs.Valid) if (rhs == null || rhs.Valid) return true;
				return false;
			}
		}
		/// <summary>
		/// Pre-order list of this node and its subtree. A non-null sdi on this node is copied to
		/// every returned node, overwriting theirs.
		/// </summary>
		public List<SalesImportCalcObj> SalesImportCalcs {
			get {
				List<SalesImportCalcObj> results = new() { this };
				if (lhs != null) results.AddRange(lhs.SalesImportCalcs);
				if (rhs != null) results.AddRange(rhs.SalesImportCalcs);
				if (sdi != null) results.ForEach(sic => sic.sdi = sdi);
				return results;
			}
		}
		public Tuple<ProductObj, int, double, double> RunRoutine(ProductObj product, int dataGroupIndex) {
			return RunRoutine(product, dataGroupIndex, product.Sales);
		}
		public Tuple<ProductObj, int, double, double> RunRoutine(ProductObj product, int dataGroupIndex, double[] tempSales) {
			// Sales are read from a flat array holding one block of Measures.Count values per data
			// group, so group 2 with 5 measures starts at 10.
			int tempIndex = dataGroupIndex * product.Doc.Measures.Count;
			double workingSpace = 0; double leftSide = 0; double rightSide = 0;
			List<double> stack = new();
			if (routine != null) {
				foreach (Tuple<int, int, double> tup in routine) {
					switch (tup.Item1) {
						// number
						case 0: workingSpace = tup.Item3; break;
						// push sales
						case 1:
							if (tempIndex + tup.Item2 < tempSales.Length)
								workingSpace = tempSales[tempIndex + tup.Item2];
							else return null;
							break;
						// store
						case 2:
							// A new slot index pads the stack with the current value up to that
							// index, and an existing slot is overwritten.
							if (stack.Count <= tup.Item2) while (stack.Count <= tup.Item2) stack.Add(workingSpace);
							else stack[tup.Item2] = workingSpace;
							break;
						// lhs
						case 3:
							if (stack.Count > tup.Item2) leftSide = stack[tup.Item2];
							else return null;
							break;
						// rhs
						case 4:
							if (stack.Count > tup.Item2) rightSide = stack[tup.Item2];
							else return null;
							break;
						// return outcome
						case 5:
							// Returns the absolute sales index, the existing value there and the
							// computed value, without writing to tempSales.
							if (tempIndex + tup.Item2 < tempSales.Length) return new(product, tempIndex + tup.Item2, tempSales[tempIndex + tup.Item2], workingSpace);
							else return null;
						// Add, Minus, Multiple, Divide
						case 6: workingSpace = leftSide + rightSide; break;// addition
						case 7: workingSpace = leftSide - rightSide; break;// subtraction
						case 8: workingSpace = leftSide * rightSide; break;// multiplication
						// Division is on doubles, so a zero divisor gives infinity or NaN rather
						// than an exception.
						case 9: workingSpace = leftSide / rightSide; break;// division
						// product aggregations
						case 10:
							// A missing aggregation or data group leaves workingSpace unchanged
							// instead of failing.
							if (sdi != null && sdi.productAggregations != null) {
								if (sdi.productAggregations.Count > tup.Item2) {
									if (sdi.productAggregations[tup.Item2].Item2.Count > dataGroupIndex)
										workingSpace = sdi.productAggregations[tup.Item2].Item2[dataGroupIndex];
								}
							}
							break;
					}
				}
			}
			// Reached when the routine is missing or never hits a Result step.
			return null;
		}
		/// <summary>
		/// Any unknown measure, aggregation or store name makes the result false, and a routine
		/// built up to that point stays assigned. Unrecognised command names are ignored.
		/// </summary>
		public bool Compile(DocumentObj doc, string targetMeasure) {
			List<StringStringObj> fcs = AllCommands;
			if (fcs.Count == 0) return false;

			routine = new List<Tuple<int, int, double>>();
			// Store names map to stack slots in order of first appearance; "(a+b)*2" gives LR=0,
			// LL=1, R=2, L=3.
			List<string> stores = new List<string>();
			foreach (StringStringObj cmd in fcs)
				switch (cmd.String1) {
					// An empty number literal adds no step.
					case "Number": if (cmd.String2 != null && cmd.String2 != string.Empty) {
							double value;
							if (double.TryParse(cmd.String2, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value))
								routine.Add(new(0, 0, value));
							else return false;
						}
						break;
					// Document measures are searched before product aggregations, so a measure
					// shadows an aggregation of the same code.
					case "Get":
						if (doc.Measures.Any(m => m.Code == cmd.String2))
							routine.Add(new(1, doc.Measures.IndexOf(doc.Measures.First(m => m.Code == cmd.String2)), 0));
						else if (sdi != null && sdi.productAggregations != null) {
							if (sdi.productAggregations.Any(pa => pa.Item1 == cmd.String2)) {
								var cp = sdi.productAggregations.First(pa => pa.Item1 == cmd.String2);
								routine.Add(new(10, sdi.productAggregations.IndexOf(cp), 0));
							} else return false;
						} else return false;
						break;
					case "Store":
						// A repeated store name adds no step and keeps its first slot.
						if (!stores.Contains(cmd.String2)) {
							routine.Add(new(2, stores.Count, 0));
							stores.Add(cmd.String2);
						} break;
					case "LHS":
						if (stores.Contains(cmd.String2)) routine.Add(new(3, stores.IndexOf(cmd.String2), 0)); else return false;
						break;
					case "RHS":
						if (stores.Contains(cmd.String2)) routine.Add(new(4, stores.IndexOf(cmd.String2), 0)); else return false;
						break;
					// Results always target the caller's measure, not a name from the command.
					case "Result":
						if (doc.Measures.Any(m => m.Code == targetMeasure))
							routine.Add(new(5, doc.Measures.IndexOf(doc.Measures.First(m => m.Code == targetMeasure)), 0));
						else return false;
						break;
					case "+": routine.Add(new(6, 0, 0)); break;
					case "-": routine.Add(new(7, 0, 0)); break;
					case "*": routine.Add(new(8, 0, 0)); break;
					case "/": routine.Add(new(9, 0, 0)); break;
				}
			return true;
		}

		public List<StringStringObj> AllCommands {
			get {
				if (Valid) {
					if (level == 0) {
						List<StringStringObj> allCommands = new();
						// A stable sort keeps ties in pre-order. For "(a+b)*2" this gives: Get b,
						// Store LR, Get a, Store LL, Number 2, Store R, LHS LL, RHS LR, +, Store
						// L, LHS L, RHS R, *, Result.
						SalesImportCalcs.Distinct().OrderByDescending(fn => fn.Index).ToList().ForEach(fn => allCommands.AddRange(fn.Commands));
						return allCommands;
					} else return parent.AllCommands;
				} else return new();
			}
		}
		public List<StringStringObj> Commands {
			get {
				List<StringStringObj> commands = new();
				if (Valid) {
					if (operation == "Get") {
						// Characters '0' to '9' or '.' only mark a literal; anything else is
						// looked up by name.
						if (equation.All(c => c == '.' || (c > '/' && c < ':')))
							commands.Add(new("Number", equation));
						else commands.Add(new("Get", equation));
					} else {
						commands.Add(new("LHS", PathWay + "L"));
						commands.Add(new("RHS", PathWay + "R"));
						commands.Add(new(operation, string.Empty));
					}
					// Only the root ends in Result; every other node saves its value under its
					// path for the parent's LHS/RHS.
					if (level == 0) commands.Add(new("Result", string.Empty));
					else commands.Add(new("Store", PathWay));
				}
				return commands;
			}
		}

		public List<Tuple<int, int, double>> routine;

		/// <summary>
		/// Creates a root node and recursively builds the whole tree.
		/// </summary>
		public SalesImportCalcObj(string eQuation) {
			equation = eQuation.Replace(" ", string.Empty);
			level = 0; side = string.Empty;
			ProcessNew();
		}
		public SalesImportCalcObj(string eQuation, SalesImportCalcObj prnt, string sd) {
			equation = eQuation.Replace(" ", string.Empty);
			parent = prnt; level = prnt.level + 1; side = sd;
			ProcessNew();
		}
		/// <summary>
		/// After the first operator at bracket depth zero, a single outer bracket pair is stripped
		/// from each operand before it becomes a child node.
		/// </summary>
		public void ProcessNew() {
			valid = isValid();
			if (valid) {
				int splitIndex = splitAt();
				if (splitIndex < 0) {
					operation = "Get"; return;
				} else {
					// An operator at either end, as in "-5", leaves no operand and marks the node
					// invalid.
					if (splitIndex == 0 || splitIndex >= equation.Length - 1) {
						valid = false; return;
					} else {
						operation = equation.Substring(splitIndex, 1);
						string l = equation.Substring(0, splitIndex);
						if (l.First() == '(' && l.Last() == ')')
							l = equation.Substring(1, splitIndex - 2);
						if (l.Length == 0) {
							valid = false; return;
						} else lhs = new(l, this, "L");
						string r = equation.Substring(splitIndex + 1);
						if (r.First() == '(' && r.Last() == ')')
							r = equation.Substring(splitIndex + 2, equation.Length - 3 - splitIndex);
						if (r.Length == 0) {
							valid = false; return;
						} else rhs = new(r, this, "R");
					}
				}
			}
		}
		/// <summary>
		/// Valid forms are exactly one operator at bracket depth zero, a name starting with a
		/// letter and made of letters and digits, or a number with at most one dot and no trailing
		/// dot.
		/// </summary>
		public bool isValid() {
			if (string.IsNullOrEmpty(equation)) return false;
			if (equation.Where(c => c == '(').Count() != equation.Where(c => c == ')').Count()) return false;
			int openBrackets = 0; int operationCount = 0;
			foreach (char c in equation) {
				//track bracket depth
				if (c == '(') openBrackets++;
				else if (c == ')') openBrackets--;
				if (openBrackets < 0) return false;
				//and count the split
				if (openBrackets == 0)
					switch (c) {
						case '*': case '+': case '-': case '/':
							operationCount++; break;
					}
			}
			// "a+b*2" has two depth-zero operators and fails every later check, so it is rejected;
			// "(a+b)*2" passes here.
			if (operationCount == 1) return true;
			if (equation.Any(c => c == '(' || c == ')')) return false;
			if (equation[0] > '@' && equation[0] < '[' || equation[0] > '`' && equation[0] < '{') {
				return equation.All(
					c => (c > '@' && c < '[') || (c > '`' && c < '{') || (c > '/' && c < ':')
					); // valid name
			}

			if (equation[0] > '/' && equation[0] < ':') {
				if (equation.Where(c => c == '.').Count() > 1) return false;
				if (equation.Last() == '.') return false;
				return equation.All(c => (c == '.') || (c > '/' && c < ':')); // valid number
			}
			return false;
		}
		/// <summary>
		/// Returns -1 when the node is invalid or has no operator at bracket depth zero.
		/// </summary>
		public int splitAt() {
			int splitIndex = -1;
			if (valid) {
				int openBrackets = 0;
				for (int i = 0; i < equation.Length; i++) {
					if (equation[i] == '(') openBrackets++;
					else if (equation[i] == ')') openBrackets--;
					if (openBrackets == 0)
						switch (equation[i]) {
							case '*': case '+': case '-': case '/':
								return i;
						}
				}
			} return splitIndex;
		}
	}
}
