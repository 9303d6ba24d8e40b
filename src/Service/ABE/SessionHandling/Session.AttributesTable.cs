using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Xml.Schema;
using System.Web;
using System.Web.UI;
using log4net;
using Bravilio.ixreRio.Service.ABE.ExplorerObjects;

namespace Bravilio.ixreRio.Service.ABE.SessionHandling
{
	public partial class Session : IDisposable
	{
		#region AttributeTable
		/// <summary>
		/// builds the html attributes table from the server response
		/// </summary>
		/// <param name="serverResponse"></param>
		/// <param name="clientLanguage"></param>
		/// <returns></returns>
		private string constructAttributesTable(string serverResponse, string clientLanguage = "")
        {
			// Builds one tbody: a header row with "Attribute Name", "Units" and one column per
			// case, then one row per attribute name found in any case. Attribute names are
			// collected in first-seen order across cases, and each case's attributes are sorted by
			// name first, so the row order is alphabetical within the first case that carries
			// them.
			string trimmedResponse = serverResponse.Trim();
			XmlDocument xmlValues = new XmlDocument();

			// LoadXml throws on malformed or empty input; nothing here catches it, so a bad reply
			// fails the whole call.
			xmlValues.LoadXml(trimmedResponse);
			XmlElement root = xmlValues.DocumentElement;

			// An ObjectAttributes reply wraps the object one level deeper; the rest of the method
			// expects root to be the element that holds the Case children and the OID attribute.
			if (xmlValues.DocumentElement.Name == "ObjectAttributes")
			{
				//this call comes from DocumentAttributes, lets remove the outter sets of elements so that we can get what we need
				root = (XmlElement)xmlValues.DocumentElement.FirstChild;

			}
			//lets load the cases node list
			var getCases = root.SelectNodes("Case");

			// The root must carry an OID attribute, otherwise this throws. The escaped OID becomes
			// part of the tbody id and row class, so the client can find the table for that
			// object.
			string tableID = escapeSpecialCharacters(root.Attributes["OID"].Value);

			// With no cases at all the method still falls through and renders a header-only table
			// with the two fixed columns.
			StringWriter w = new StringWriter();
			List<string> casesNames = new List<string>();
			List<string> attributeNames = new List<string>();
			List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
			// These two objects are used for determining how to grab certain values from the case row, while also created the attribute left column
			Dictionary<string, XmlNode> vectorObjects = new Dictionary<string, XmlNode>();
			// Only the first occurrence of a single Object attribute is kept, so its OID, class
			// and name come from the first case that has it, even if later cases differ.
			Dictionary<string, SingleSubObject> attributeObjects = new Dictionary<string, SingleSubObject>();
			Dictionary<string, AttributeObject> attributeDetailsObj = new Dictionary<string, AttributeObject>();


			//used to keep track of editing capabilities
			Dictionary<string, string> editTypes = new Dictionary<string, string>();
			// If several cases are flagged Governing, the last one read wins; if none is, no case
			// header gets the governing image.
			string governingCase = "";
			//this is the attribute categories
			string subviewclass = "";
			Dictionary<string, string> subViewClasses = new Dictionary<string, string>();
			// Names in this list are skipped before they reach attributeNames, so they get no row
			// at all. The duplicate entries do no harm because only Contains is used.
			string[] ignoreObjects = {"Blueprint","BlueprintClones", "BridgeLinkSets", "DataViews" , "Folders" , "Representations" , "GeneralFittingNode", "Precede", "Succeed","ConnectionLinks",
			"TerminatedPipingSystems","PipingSystems","TerminatedPipes_From","TerminatedPipes_To","TerminatedPipeSegments","TerminatedPipeSegments_From","TerminatedPipeSegments_To","TerminatedPipingSystems", "Pipes", "ExpansionTemplate", "ThisDiagramsSheetConnectors","OtherDiagramSheetConnectors","LinkedDrawingConnectors","LinkedDrawingConnectors"};
			//if there are no cases lets create an empty table for this session
			if (getCases.Count != 0)
			{
				// A missing dimensions file leaves unitXML empty. Because the Real formatting
				// below checks InnerXml.Length, every Real value then falls back to its raw Data
				// text.
				string dimensionsPath = SessionExtention.GetDimensionsFilePath(user); 

				XmlDocument unitXML = new XmlDocument();
				if(File.Exists(dimensionsPath))
				{
					unitXML.Load(dimensionsPath);
				}

				//lets loop through the cases 
				//we change all spaces to underscores for html parsing and html id spaces are not allowed.
				foreach (XmlNode currentCase in getCases)
				{
					// Case names are used as they are in the header ids (spaces become
					// underscores) and in the td class names (spaces kept). Two cases with the
					// same name produce duplicate ids.
					casesNames.Add(currentCase.Attributes["Name"].Value);
					Dictionary<string, string> attributeObject = new Dictionary<string, string>();
					// The key c_Name is reserved for the case name in each row dictionary. An
					// attribute that is actually called c_Name would make Add throw.
					attributeObject.Add("c_Name", currentCase.Attributes["Name"].Value);
					if (currentCase.Attributes["Governing"] != null)
					{
						if (currentCase.Attributes["Governing"].Value == "1")
						{
							governingCase = currentCase.Attributes["Name"].Value;
						}
					}

					XmlNodeList Attributes = currentCase.SelectNodes("Attribute");
					List<XmlNode> theattributes = new List<XmlNode>();
					foreach (XmlNode xnattributes in Attributes)
					{
						theattributes.Add(xnattributes);
					}
					// string.Compare here uses the current culture, so the row order can change
					// with the server locale. A Name attribute is required on every Attribute
					// node, otherwise the comparison throws.
					theattributes.Sort((a, b) => string.Compare(a.Attributes["Name"].Value, b.Attributes["Name"].Value));
					// A case with no Attribute children still adds its row dictionary, so every
					// case column in the header gets a cell.
					if (theattributes.Count != 0)
					{
						foreach (XmlNode xnattributes in theattributes)
						{

							var curAttribute = xnattributes;

							//if something is in our ignored list lets not include that line
							if (ignoreObjects.Contains(curAttribute.Attributes["Name"].Value))
							{
								continue;
							}

							if (!attributeNames.Contains(curAttribute.Attributes["Name"].Value))
							{
								attributeNames.Add(curAttribute.Attributes["Name"].Value);
							}

							if (!attributeDetailsObj.ContainsKey(curAttribute.Attributes["Name"].Value))
							{
								AttributeObject theAO = null;
								theAO = populateAttributeObject(curAttribute);
								if (theAO != null)
								{
									attributeDetailsObj.Add(curAttribute.Attributes["Name"].Value, theAO);
								}
							}

							//check to see if there is a subviewclass on this attribute if so it overrides the table below
							if (curAttribute.Attributes["ParentView"] != null)
							{
								subviewclass = escapeSpecialCharacters(curAttribute.Attributes["ParentView"].Value);
							}

							if (curAttribute.Attributes["View"] != null)
							{
								if (!subViewClasses.ContainsKey(curAttribute.Attributes["Name"].Value))
								{
									subViewClasses.Add(curAttribute.Attributes["Name"].Value, curAttribute.Attributes["View"].Value);
								}
							}

							// Multiplicity must be present on every attribute that isn't ignored.
							// Values other than "1" and "n" are listed by name only and fall to
							// the plain row with no case cells filled.
							if (curAttribute.Attributes["Multiplicity"].Value == "1")
							{
								// The first DataType seen for a name decides how the column is
								// edited. A later case that reports a different type does not
								// change it.
								if (!editTypes.Keys.Contains(curAttribute.Attributes["Name"].Value))
								{
									editTypes.Add(curAttribute.Attributes["Name"].Value, curAttribute.Attributes["DataType"].Value);
								}
								if (curAttribute.Attributes["DataType"].Value == "Object")
								{
									if (!attributeObjects.ContainsKey(curAttribute.Attributes["Name"].Value))
									{
										SingleSubObject subObject = new SingleSubObject();
										subObject.AttibuteClass = "";
										subObject.OID = "";
										subObject.Name = "";
										// FirstChild is assumed here for Object attributes; an
										// Object attribute with no child element throws.
										if (curAttribute.FirstChild.Attributes["AttributeClass"] != null)
										{
											subObject.AttibuteClass = curAttribute.FirstChild.Attributes["AttributeClass"].Value;
										}
										if (curAttribute.FirstChild.Attributes["OID"] != null)
										{
											subObject.OID = curAttribute.FirstChild.Attributes["OID"].Value;
										}
										if (curAttribute.FirstChild.Attributes["Name"] != null)
										{
											subObject.Name = curAttribute.FirstChild.Attributes["Name"].Value;
										}
										if (curAttribute.FirstChild.Attributes["AttributeClassView"] != null)
										{
											subObject.AttributeClassView = curAttribute.FirstChild.Attributes["AttributeClassView"].Value;
										}
										attributeObjects.Add(curAttribute.Attributes["Name"].Value, subObject);

									}
								}
								//else insert the value into the attribute object
								if (curAttribute.FirstChild != null && curAttribute.FirstChild.Attributes["IsSet"].Value == "1")
								{
									if (curAttribute.Attributes["DataType"].Value == "Real")
									{

										Double value;
										//remove unecessary 0's and add an 'e' if necessary
										if (Double.TryParse(curAttribute.FirstChild.Attributes["Data"].Value, out value) && unitXML.InnerXml.Length > 0)
										{
											XmlNode dimension = unitXML.SelectSingleNode(string.Format("XMLMessage//Dimensions//Dimension[@Name=\"{0}\"]", escapeSpecialCharacters(curAttribute.FirstChild.Attributes["UnitsType"].Value)));
											if (dimension != null && dimension.ChildNodes.Count > 0)
											{
												XmlNode dimensionUnit = dimension.SelectSingleNode(string.Format("DimensionUnit[@UnitId=\"{0}\"]", escapeSpecialCharacters(curAttribute.FirstChild.Attributes["Units"].Value)));
												if (dimensionUnit != null && dimensionUnit.ChildNodes.Count > 0)
												{
	                                                string dimensionUnitCurrentFormat = string.Empty;
	                                                if (dimensionUnit.Attributes["CurrentFormat"] != null)
	                                                    dimensionUnitCurrentFormat = escapeSpecialCharacters(dimensionUnit.Attributes["CurrentFormat"].Value);
	
	                                                // CurrentFormat is used as an XPath to a child
	                                                // element of the unit, for example a Scientific
	                                                // element, and that element holds the Precision and
	                                                // Exponent attributes.
	                                                if (!String.IsNullOrEmpty(dimensionUnitCurrentFormat) && dimensionUnit.SelectSingleNode(dimensionUnitCurrentFormat) != null)
	                                                {
	                                                    XmlNode displayFormat = dimensionUnit.SelectSingleNode(dimensionUnitCurrentFormat);
	
	                                                    // Each continue skips the raw-value Add at the end.
	                                                    // Without it, Add would be called twice for the same
	                                                    // key and throw.
	                                                    if (dimensionUnitCurrentFormat != "Scientific" &&
															displayFormat.Attributes["Precision"] != null &&
															!string.IsNullOrEmpty(displayFormat.Attributes["Precision"].Value) &&
															displayFormat.Attributes["Precision"].Value != "0" &&
															int.TryParse(displayFormat.Attributes["Precision"].Value, out var precision))
	                                                    {
		                                                    // ShowMatching Format (1.346500) => 1.3465
		                                                    attributeObject.Add(curAttribute.Attributes["Name"].Value, ReformatValue(clientLanguage, value.ToString("F" + displayFormat.Attributes["Precision"].Value)));
		                                                    // Every Add in this branch uses Dictionary.Add, so
		                                                    // an attribute name that appears twice inside one
		                                                    // case throws on the second Add.
		                                                    continue;
	                                                    }
	                                                    else if (displayFormat.Attributes["Exponent"] != null &&
	                                                        !string.IsNullOrEmpty(displayFormat.Attributes["Exponent"].Value) &&
	                                                        displayFormat.Attributes["Exponent"].Value != "0" &&
	                                                        int.TryParse(displayFormat.Attributes["Exponent"].Value, out precision))
	                                                    {
		                                                    // Scientific Format (1.346500 e 06)
			                                                string exponent = displayFormat.Attributes["Exponent"].Value;
			                                                // Builds 10^|Exponent| as a digit string. Example:
			                                                // Exponent 6 gives "1000000", so 1346500 becomes
			                                                // 1.3465 before formatting; a negative exponent
			                                                // multiplies by it instead.
			                                                string divisor = "1";
			                                                int numberOfZeros = Math.Abs(Convert.ToInt32(exponent));
			                                                for (int i = 0; i < numberOfZeros; i++)
			                                                {
				                                                divisor += "0";
			                                                }
			                                                // The division is done in double because value is a
			                                                // double, so no integer truncation happens.
			                                                value = Convert.ToInt32(exponent) < 0 ? value * Convert.ToDouble(divisor) : value / Convert.ToDouble(divisor);
			                                                if (displayFormat.Attributes["Precision"] != null &&
																!string.IsNullOrEmpty(displayFormat.Attributes["Precision"].Value) &&
																displayFormat.Attributes["Precision"].Value != "0" &&
																int.TryParse(displayFormat.Attributes["Precision"].Value, out precision))
															{
																string decimalPlaces = displayFormat.Attributes["Precision"].Value;
																// Scientific Format (pretty numbers 1.34655 e 06)
																attributeObject.Add(curAttribute.Attributes["Name"].Value, ReformatValue(clientLanguage, value.ToString("F" + decimalPlaces) + "e" + exponent));
																continue;
															}
															else
															{
																// Scientific Format (still ugly numbers, happens in Pint Units samples that use Millions i.e. 1.8 e 09)
																attributeObject.Add(curAttribute.Attributes["Name"].Value, ReformatValue(clientLanguage, value.ToString() + "e" + exponent));
																continue;
															}
	                                                    }
	                                                }
	                                                else // we have no current format; use Default
	                                                {
		                                                var displayFormat = dimensionUnit.SelectSingleNode("Default");
		                                                if (displayFormat != null && displayFormat.Attributes["Precision"] != null && !string.IsNullOrEmpty(displayFormat.Attributes["Precision"].Value) && displayFormat.Attributes["Precision"].Value != "0")
														{
															var decimalPlaces = displayFormat.Attributes["Precision"].Value;
															attributeObject.Add(curAttribute.Attributes["Name"].Value, ReformatValue(clientLanguage, value.ToString("F" + decimalPlaces)));
															continue;
														}
	                                                }
												}
											}
										}

										// Reached when the value cannot be parsed, no unit or
										// format matches, or the format has Precision 0. The
										// server text is then shown as received, apart from
										// ReformatValue.
										attributeObject.Add(curAttribute.Attributes["Name"].Value, ReformatValue(clientLanguage, curAttribute.FirstChild.Attributes["Data"].Value));
									}
									else if (curAttribute.Attributes["DataType"].Value != "Object")
									{
										// Non-Real scalars keep their raw Data, for example "0"
										// and "1" for Boolean; these are mapped to False and True
										// only when the cells are rendered.
										attributeObject.Add(curAttribute.Attributes["Name"].Value, curAttribute.FirstChild.Attributes["Data"].Value);
									}
								}
								else
								{

									if (curAttribute.Attributes["DataType"].Value != "Object")
									{
										if (!attributeObject.ContainsKey(curAttribute.Attributes["Name"].Value))
										{
											// An unset scalar still gets an empty entry, so its
											// cell renders empty rather than missing. Object
											// attributes get no entry because their row shows the
											// sub-object name instead.
											attributeObject.Add(curAttribute.Attributes["Name"].Value, "");
										}
									}
								}
							}
							else if (curAttribute.Attributes["Multiplicity"].Value == "n")
							{
								//lets insert the name and attributes into our Dict.
								//dont overwrite if the key already exists
								if (!vectorObjects.ContainsKey(curAttribute.Attributes["Name"].Value)) {
									// For a vector attribute only the first case's first child is
									// kept, so the sub-rows describe that case's objects only.
									vectorObjects.Add(curAttribute.Attributes["Name"].Value, curAttribute.FirstChild);
								}
							}
						}
					}
					rows.Add(attributeObject);
				}
			}
			
			using (HtmlTextWriter htmlOutPut = new HtmlTextWriter(w, string.Empty))
			{
				// An empty NewLine and zero indent keep the markup on one line before it is
				// minified.
				htmlOutPut.NewLine = "";
				htmlOutPut.Indent = 0;
				// This is compared to the string "False" below; any other value, including null,
				// leaves the value cells clickable.
				var modViewAttrPrivilege = getModifyViewAttrPrivilege();    
					
				htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Id, "attrTable_" + tableID);
				htmlOutPut.RenderBeginTag(HtmlTextWriterTag.Tbody);
				htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Class, "tableLabels attrTable attr_" + tableID);
				htmlOutPut.RenderBeginTag(HtmlTextWriterTag.Tr);
				htmlOutPut.RenderBeginTag(HtmlTextWriterTag.Th);
				
				htmlOutPut.Write("Attribute Name");
				htmlOutPut.RenderEndTag();
				htmlOutPut.RenderBeginTag(HtmlTextWriterTag.Th);
				htmlOutPut.Write("Units");
				htmlOutPut.RenderEndTag();
				
				foreach (string caseName in casesNames)
				{
					string displayCase = caseName;
					string thekey = displayCase.Replace(" ", "_");
					htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Class, "tableCaseName");
					// The final true makes HtmlTextWriter encode the value, because case names
					// come from server data.
					htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Id, "case_" + thekey, true);
					htmlOutPut.RenderBeginTag(HtmlTextWriterTag.Th);
					htmlOutPut.WriteEncodedText(caseName);
					// Closing the th after the optional img keeps the image inside the governing
					// case's header cell; both branches must close the th exactly once.
					if (caseName == governingCase)
					{
						htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Src, "ABEExplorer/images/governingcase.svg");
						htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Class, "governingG");
						htmlOutPut.AddStyleAttribute(HtmlTextWriterStyle.MarginLeft, "10px");
						htmlOutPut.AddStyleAttribute(HtmlTextWriterStyle.Height, "17px");
						htmlOutPut.RenderBeginTag(HtmlTextWriterTag.Img);
						htmlOutPut.RenderEndTag();

						htmlOutPut.RenderEndTag();
					}
					else
					{
						htmlOutPut.RenderEndTag();
					}
					
					
				}
				htmlOutPut.RenderEndTag();
				//here we iterate all the attributes loaded initially this will display the attribute name in the first collumn then foreach case we write the td.
				int numOfCases = casesNames.Count;
				foreach (string attbName in attributeNames)
				{
					if (vectorObjects.ContainsKey(attbName))
					{
						XmlNode theVectors = null;
						vectorObjects.TryGetValue(attbName, out theVectors);

						// The vector header row carries no OID. Its expand button is hidden when
						// the vector holds no Object elements.
						XmlNodeList objectNodes = theVectors.SelectNodes("Object");
						htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Class, "attributeRow");
						htmlOutPut.AddAttribute("edittype", "TextBox");
						if (editTypes.Keys.Contains(attbName))
						{
							htmlOutPut.AddAttribute("dataType", editTypes[attbName]);
						} else
	                    {
							htmlOutPut.AddAttribute("dataType", "Object");
						}
						if (theVectors.Attributes["AttributeClass"] != null)
						{
							htmlOutPut.AddAttribute("attributeclass", escapeSpecialCharacters(theVectors.Attributes["AttributeClass"].Value));
						}
						if (theVectors.Attributes["AttributeClassView"] != null)
						{
							htmlOutPut.AddAttribute("classview", escapeSpecialCharacters(theVectors.Attributes["AttributeClassView"].Value));
						}
						//below we are assigning the attributes subview class to the parent in case it already has the attribute when the request comes back.
						if (!string.IsNullOrEmpty(subviewclass))
						{
							htmlOutPut.AddAttribute("parentclassview", subviewclass);
						}
						if (subViewClasses.ContainsKey(attbName))
						{
							htmlOutPut.AddAttribute("classViewObjectClass", subViewClasses[attbName]);
						}

						htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Id, "attr_" + attbName, true);
						htmlOutPut.AddAttribute("objectoid", "");

						//add the vector attirbute
						htmlOutPut.AddAttribute("vector", "true");
						//then we need to add a Vector row, and then a row for each object of the vector
						htmlOutPut.RenderBeginTag(HtmlTextWriterTag.Tr);

						htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Class, "notClick subAttr");
						htmlOutPut.RenderBeginTag(HtmlTextWriterTag.Td);
						htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Class, "subObjExpand");
						if (objectNodes.Count == 0)
						{
							htmlOutPut.AddStyleAttribute(HtmlTextWriterStyle.Display, "none");
						}

						htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Type, "button");
						htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Value, "+");
						htmlOutPut.RenderBeginTag(HtmlTextWriterTag.Input);
						htmlOutPut.RenderEndTag();

						htmlOutPut.WriteEncodedText(attbName);
						htmlOutPut.RenderEndTag();
						htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Class, "attrUnits" + " notClick subAttr");
						htmlOutPut.RenderBeginTag(HtmlTextWriterTag.Td);
						htmlOutPut.RenderEndTag();
						foreach (string caseName in casesNames)
						{
							string displayCase = caseName;

							htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Class, "tableCase_" + displayCase + " subAttr", true);
							htmlOutPut.AddAttribute("caseName", displayCase);
							htmlOutPut.RenderBeginTag(HtmlTextWriterTag.Td);
							htmlOutPut.RenderEndTag();
						}
						htmlOutPut.RenderEndTag();

						//now we want to put all the sub attributes name and style them as needed.
						foreach (XmlNode vectorSubRow in objectNodes)
						{
							// Count is read from the vector node, not from the number of Object
							// children. A missing or zero Count hides all sub-rows even when
							// Objects exist, and a non-numeric Count throws.
							int vectorSubCount = 0;
							if (theVectors.Attributes["Count"] != null)
							{
								vectorSubCount = Convert.ToInt32(theVectors.Attributes["Count"].Value);
							}
							//number here is the count of items in the subvector
							if (vectorSubCount > 0)
							{
								//if there is no OID we shouldnt allow expanding, providing highlighting, or editing
								string vectorRowType = (vectorSubRow.Attributes["OID"] == null) ? "" : " vectorObj";
								XmlAttribute attributeClassAttr = vectorSubRow.Attributes["AttributeClass"];
								string attributeClass = (attributeClassAttr != null) ? escapeSpecialCharacters(attributeClassAttr.Value) : "";

								htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Class, "attributeRow subObjRow " + attributeClass + vectorRowType);
								// Every sub-row reuses the parent's id attr_<name>, so the id is
								// repeated across the sub-rows.
								htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Id, "attr_" + attbName, true);
								htmlOutPut.AddStyleAttribute(HtmlTextWriterStyle.Display, "none");

								// Every Object node must have an Index attribute, otherwise this
								// throws.
								htmlOutPut.AddAttribute("index", escapeSpecialCharacters(vectorSubRow.Attributes["Index"].Value));
								//below we are assigning the attributes subview class to the parent in case it already has the attribute when the request comes back
								if (!string.IsNullOrEmpty(subviewclass))
								{
									htmlOutPut.AddAttribute("parentclassview", subviewclass);
								}
								if (subViewClasses.ContainsKey(attbName))
								{
									htmlOutPut.AddAttribute("classViewObjectClass", subViewClasses[attbName]);
								}
								XmlAttribute attributeClassViewAttr = vectorSubRow.Attributes["AttributeClassView"];
								if (attributeClassViewAttr != null)
								{
									htmlOutPut.AddAttribute("classview", escapeSpecialCharacters(attributeClassViewAttr.Value));
								}
								if (attributeClassAttr != null)
								{
									htmlOutPut.AddAttribute("attributeclass", attributeClass);
								}
								htmlOutPut.RenderBeginTag(HtmlTextWriterTag.Tr);
								if (vectorSubRow.Attributes["OID"] != null)
								{
									htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Id, "subOID_" + escapeSpecialCharacters(vectorSubRow.Attributes["OID"].Value));
									
								}
								htmlOutPut.RenderBeginTag(HtmlTextWriterTag.Td);
								htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Class, "subObjExpand");

								htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Type, "button");
								htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Value, "+");
								htmlOutPut.RenderBeginTag(HtmlTextWriterTag.Input);
								htmlOutPut.RenderEndTag();
								string thename = escapeSpecialCharacters(attbName);
								if (vectorSubRow.Attributes["Name"] != null)
								{
									thename = escapeSpecialCharacters(vectorSubRow.Attributes["Name"].Value);
								}
								// Write outputs thename as it is, so the only encoding it gets is
								// escapeSpecialCharacters above.
								htmlOutPut.Write(thename);
								htmlOutPut.RenderEndTag();

								// numOfCases + 1 fills the Units column plus one column per case,
								// so sub-rows stay aligned with the header.
								for (int i = 0; i < numOfCases + 1; i++)
								{
									htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Class, "emptyAttr");
									htmlOutPut.RenderBeginTag(HtmlTextWriterTag.Td);
									htmlOutPut.RenderEndTag();
								}
								htmlOutPut.RenderEndTag();
							}
						}

					}
					else if (attributeObjects.ContainsKey(attbName))
					{
						SingleSubObject theObject = null;
						string subAttributeClass = "";
						string subOID = "";
						string subName = "";
						string attributeClassView = "";

						//need to fill out the row appropriately
						attributeObjects.TryGetValue(attbName, out theObject);
						if (theObject != null)
						{
							subAttributeClass = theObject.AttibuteClass;
							subOID = theObject.OID;
							subName = theObject.Name;
							attributeClassView = theObject.AttributeClassView;
						}
						htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Class, "attributeRow");
						htmlOutPut.AddAttribute("edittype", "TextBox");
						htmlOutPut.AddAttribute("dataType", "Object");
						htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Id, "attr_" + attbName, true);
						htmlOutPut.AddAttribute("objectoid", subOID);
						//below we are assigning the attributes subview class to the parent in case it already has the attribute when the request comes back
						if (!string.IsNullOrEmpty(attributeClassView))
						{
							htmlOutPut.AddAttribute("classview", attributeClassView);
						}
						if (!string.IsNullOrEmpty(subviewclass))
						{
							htmlOutPut.AddAttribute("parentclassview", subviewclass);
						}
						if (subViewClasses.ContainsKey(attbName))
						{
							htmlOutPut.AddAttribute("classViewObjectClass", subViewClasses[attbName]);
						}
						
						if (!string.IsNullOrEmpty(subAttributeClass))
						{
							htmlOutPut.AddAttribute("attributeclass", subAttributeClass);
						}
						// Here we first create the name of the attribute
						htmlOutPut.RenderBeginTag(HtmlTextWriterTag.Tr);
						htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Class, "notClick subAttr");
						htmlOutPut.RenderBeginTag(HtmlTextWriterTag.Td);
						htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Class, "subObjExpand");
						// Without an OID there is no sub-object to open, so the expand button is
						// hidden.
						if ("".Equals(subOID))
						{
							htmlOutPut.AddStyleAttribute(HtmlTextWriterStyle.Display, "none");
						}

						htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Type, "button");
						htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Value, "+");
						htmlOutPut.RenderBeginTag(HtmlTextWriterTag.Input);
						htmlOutPut.RenderEndTag();

						htmlOutPut.WriteEncodedText(attbName);
						htmlOutPut.RenderEndTag();
						htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Class, "attrUnits" + " notClick subAttr");
						htmlOutPut.RenderBeginTag(HtmlTextWriterTag.Td);
						htmlOutPut.RenderEndTag();
						string workingValue = escapeSpecialCharacters(subName);
						foreach (string caseName in casesNames)
						{
							string displayCase = caseName;

							htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Class, "tableCase_" + displayCase + " subAttr", true);
							htmlOutPut.AddAttribute("caseName", displayCase);
							htmlOutPut.RenderBeginTag(HtmlTextWriterTag.Td);
							htmlOutPut.Write(workingValue);
							htmlOutPut.RenderEndTag();
						}
						htmlOutPut.RenderEndTag();
					}
					else 
					{

						htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Class, "attributeRow");
						if (editTypes.Keys.Contains(attbName))
						{
							if (editTypes[attbName].Equals("Boolean") || editTypes[attbName].Equals("Enum"))
							{
								htmlOutPut.AddAttribute("edittype", "DropDownList");
							}
							else
							{
								htmlOutPut.AddAttribute("edittype", "TextBox");
							}
							htmlOutPut.AddAttribute("dataType", editTypes[attbName]);
						}
						else
						{ 
							htmlOutPut.AddAttribute("edittype", "TextBox");
							htmlOutPut.AddAttribute("dataType", "String");
						}

						htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Id, "attr_" + attbName, true);
						htmlOutPut.AddAttribute("objectoid", "");
						//below we are assigning the attributes subview class to the parent in case it already has the attribute when the request comes back
						if (!string.IsNullOrEmpty(subviewclass))
						{
							htmlOutPut.AddAttribute("parentclassview", subviewclass);
						}
						if(subViewClasses.ContainsKey(attbName)){
							htmlOutPut.AddAttribute("classViewObjectClass",subViewClasses[attbName]);
						}
						//here we create the tr, then the name of the attribute
						htmlOutPut.RenderBeginTag(HtmlTextWriterTag.Tr);
						htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Class, "notClick");
						htmlOutPut.AddAttribute("title", attbName);
						htmlOutPut.RenderBeginTag(HtmlTextWriterTag.Td);
						htmlOutPut.WriteEncodedText(attbName);
						htmlOutPut.RenderEndTag();

						//here we are check on our listed attribtues that we are creating the default render on for units lets get the units for this attribute then write it out
						// if it is not in our dict this will just return nothing and write an empty td tag
						string unitsDisplay = "";
						if (attributeDetailsObj.ContainsKey(attbName))
						{
							AttributeObject unitDetails = null;
							attributeDetailsObj.TryGetValue(attbName, out unitDetails);
							if(unitDetails != null){
								unitsDisplay = unitDetails.UnitsDisplay;
							}
						}
						htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Class, "attrUnits" + " notClick");
						htmlOutPut.RenderBeginTag(HtmlTextWriterTag.Td);
						htmlOutPut.WriteEncodedText(unitsDisplay);
						htmlOutPut.RenderEndTag();

						//here we take foreach attribute the value we have, in each case value and write it out as a td
						foreach (Dictionary<string,string> attr in rows)
						{
							string caseName = "";
							string workingValue = "";
							// There is one row per case, and each cell's class and caseName
							// come from that row's c_Name.
							attr.TryGetValue("c_Name", out caseName);
							attr.TryGetValue(attbName, out workingValue);
							if (modViewAttrPrivilege == "False")
							{
								htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Class, "tableCase_" + caseName + " notClick", true);
							}
							else
							{
								htmlOutPut.AddAttribute(HtmlTextWriterAttribute.Class, "tableCase_" + caseName, true);
							}
							htmlOutPut.AddAttribute("caseName", caseName);
							// TryGetValue leaves null when this case lacks the attribute, and the
							// null check turns that into an empty cell.
							if (workingValue != null)
							{
								workingValue = escapeSpecialCharacters(workingValue);

							}
							else
							{
								workingValue = string.Empty;
							}
							if (editTypes.Keys.Contains(attbName) && editTypes[attbName].Equals("Boolean"))
							{
								// Boolean data is shown as False or True; any other text,
								// including empty, is blanked.
								if (workingValue.Equals("0"))
								{
									workingValue = "False";
								}
								else if (workingValue.Equals("1"))
								{
									workingValue = "True";
								}
								else
								{
									workingValue = "";
								}
							}
							htmlOutPut.AddAttribute("title", workingValue);
							htmlOutPut.RenderBeginTag(HtmlTextWriterTag.Td);
							htmlOutPut.Write(workingValue);
							htmlOutPut.RenderEndTag();
							workingValue = "";
						}
						htmlOutPut.RenderEndTag();
					}
				}
				htmlOutPut.RenderEndTag();
			}

			// Output is passed through the shared minify step with minifyReplacements before it is
			// returned.
			return XmlExtension.MinifyXml(w.ToString(), minifyReplacements);
		}

		public string escapeSpecialCharacters(string value)
		{
			string returnedValue = value;
			// The value is only escaped when it holds one of specialCharacters; otherwise the same
			// string comes back as it was. Null is returned as null.
			if (value != null && (value.IndexOfAny(specialCharacters) != -1)) //replaced with standard set of malicious characters, add to list to be safe
			{
				returnedValue = XmlExtension.EscapeXMLCharacters(value, xmlEscapeCharacters);
			}
			return returnedValue;
		}

		/// <summary>
		/// builds the AttributeObject that we use for some of the extra details on the request
		/// </summary>
		/// <param name="attribute"></param>
		/// <returns></returns>
		public AttributeObject populateAttributeObject(XmlNode attribute)
		{
			// Unlike the other fields, Name is required on the attribute and throws when it is
			// missing. All other fields default to an empty string. When there is no first child,
			// the child fields are left unassigned.
			AttributeObject theAO = new AttributeObject();
			theAO.Name = attribute.Attributes["Name"].Value;
			if (attribute.Attributes["DataType"] != null)
			{
				theAO.DataType = attribute.Attributes["DataType"].Value;
			}
			else
			{
				theAO.DataType = "";
			}
			if (attribute.Attributes["Multiplicity"] != null)
			{
				theAO.Multiplicity = attribute.Attributes["Multiplicity"].Value;
			}
			else
			{
				theAO.Multiplicity = "";
			}
			//data for these are all in the first children all set default to '' if they are not there
			if (attribute.FirstChild != null)
			{
				if (attribute.FirstChild.Attributes["IsSet"] != null) {
					theAO.IsSet = attribute.FirstChild.Attributes["IsSet"].Value;
				}
				else
				{
					theAO.IsSet = "";
				}
				if (attribute.FirstChild.Attributes["Data"] != null) {
					theAO.Data = attribute.FirstChild.Attributes["Data"].Value;
				}
				else
				{
					theAO.Data = "";
				}
				if (attribute.FirstChild.Attributes["Units"] != null) {
					theAO.Units = attribute.FirstChild.Attributes["Units"].Value;
				}
				else
				{
					theAO.Units = "";
				}
				if (attribute.FirstChild.Attributes["UnitsDisplay"] != null) {
					theAO.UnitsDisplay = attribute.FirstChild.Attributes["UnitsDisplay"].Value;
				}
				else
				{
					theAO.UnitsDisplay = "";
				}
				if (attribute.FirstChild.Attributes["Name"] != null) {
					theAO.SubName= attribute.FirstChild.Attributes["Name"].Value;
				}
				else
				{
					theAO.SubName = "";
				}
			}
			
			return theAO;
		}

		#endregion
		#region General
        /// <summary>
        /// Used as a ValueSubCallback to send the object status attribute request to the MOSServer.
        /// </summary>
        /// <param name="OIDs">string of concantenated OIDs, i.e. "394,12,345,112" </param>
        /// <returns></returns>
        public string getObjectsStatus(string OIDs)
        {
            // Asks for Status, issue data, CaseName and the schematic attributes for every OID at
            // once. AllCases is 1 and units are SI.
            string methodName = "AZDBExplorerSvcs.Main";
            string methodCall = "GetObjectAttributes";
            StringBuilder response = new StringBuilder();
            //here we need to set the multipleOID to the documentIDs
            string value = "<?xml version = \"1.0\" encoding = \"utf-16\"?><Attributes xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" AllCases=\"1\" OID=\"0\" AllAttributes=\"1\" IncludeAssociations=\"1\" IncludeSystem=\"0\" IncludeDeprecated=\"1\" ForceAttributeView=\"0\" UnitSet=\"SI\" ClassView=\"\" CaseName=\"\" SpecificAttributes=\"Status,LastIssuedDate,LastIssueReason,CaseName,SubmittedSchematic,CheckedSchematic\" MultipleOIDs=\"" + System.Security.SecurityElement.Escape(OIDs) + "\" xmlns=\"http://tempuri.org/ABEExplorerServiceMessage.xsd\" />";
            postRequest(methodName, methodCall, value, response);
            return response.ToString();
        }

        /// <summary>
        /// Used as a ValueSubCallback to send the object status and folders attribute request to the MOSServer.
        /// </summary>
        /// <param name="OIDs">string of concantenated OIDs, i.e. "394,12,345,112" </param>
        /// <returns></returns>
        public string getObjectsStatusAndFolders(string OIDs)
        {
            string methodName = "AZDBExplorerSvcs.Main";
            string methodCall = "GetObjectAttributes";
            StringBuilder response = new StringBuilder();
            //here we need to set the multipleOID to the documentIDs
            string value = "<?xml version = \"1.0\" encoding = \"utf-16\"?><Attributes xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" AllCases=\"1\" OID=\"\" AllAttributes=\"1\" IncludeAssociations=\"1\" IncludeSystem=\"0\" IncludeDeprecated=\"1\" ForceAttributeView=\"0\" UnitSet=\"SI\" ClassView=\"\" CaseName=\"\" SpecificAttributes=\"Status,LastIssuedDate,LastIssueReason,CaseName,Folders,SubmittedSchematic,CheckedSchematic\" MultipleOIDs=\"" + System.Security.SecurityElement.Escape(OIDs) + "\" xmlns=\"http://tempuri.org/ABEExplorerServiceMessage.xsd\" />";
            postRequest(methodName, methodCall, value, response);
			return response.ToString();
        }
        /// <summary>
        /// Asks only for CaseName and TemplateId for each OID in the comma-separated list, and
        /// returns the raw server reply that postRequest writes into response.
        /// </summary>
        public string getDatasheetCaseNameAndTemplateID(string OIDs)
        {
            string methodName = "AZDBExplorerSvcs.Main";
            string methodCall = "GetObjectAttributes";
            StringBuilder response = new StringBuilder();
            //here we need to set the multipleOID to the documentIDs
            string value = "<?xml version = \"1.0\" encoding = \"utf-16\"?><Attributes xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" AllCases=\"1\" OID=\"0\" AllAttributes=\"1\" IncludeAssociations=\"1\" IncludeSystem=\"0\" IncludeDeprecated=\"1\" ForceAttributeView=\"0\" UnitSet=\"SI\" ClassView=\"\" CaseName=\"\" SpecificAttributes=\"CaseName,TemplateId\" MultipleOIDs=\"" + System.Security.SecurityElement.Escape(OIDs) + "\" xmlns=\"http://tempuri.org/ABEExplorerServiceMessage.xsd\" />";
            postRequest(methodName, methodCall, value, response);
            return response.ToString();
        }
		#endregion
	}
}
