/*
 * Builds one web page showing two legal texts, each read from the highest-numbered UTF-8 text file
 * for its prefix in a folder under the application root. Each text is parsed twice by the same
 * recursive character scanner: a first pass registers bracketed definitions and builds a table of
 * contents, and a second pass renders HTML that links hashtags to those definitions. A line pass
 * then turns bullet markers into nested lists, and hidden plain-text and version views are added.
 * The definition list and an unclosed-span flag are page fields shared by every pass and both
 * documents, so the order of calls decides which definitions each document can link to. A script
 * block built from the collected definitions and the request's P and H values ends the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Text;
using System.Data;
using System.Net.Mail;
using System.IO;
using System.Xml.Serialization;

namespace BelsaLix.FreedomHaven
{
    public class Constitution : System.Web.UI.Page
    {
		/// <summary>
		/// Receives the whole generated page, added to its controls as one table in Page_Load.
		/// </summary>
		protected Panel MainPanel;
		public static string CodeVersionString = "0.66";
		/// <summary>
		/// Every Definition from both documents; entries add themselves in the Definition
		/// constructor, and FindDefinition searches in insertion order, so the first match wins.
		/// </summary>
		List<Definition> _definitionList = new List<Definition>();
		/// <summary>
		/// Lowercased names seen during the definition passes of either document; a name already
		/// here makes AddNewDefinition reuse the stored definition instead of creating another.
		/// </summary>
		List<string> _lowercaseMasterListOfDefinedWords = new List<string>();

		protected void Page_Load(object sender, EventArgs e)
        {
			AddHtmlToPanel(MainPanel, "MainPanel", GetPageHtml());
		}

		private string GetPageHtml()
		{
			StringBuilder htmlStringBuilder = new StringBuilder();

			// Shown in the error block; being an out argument, the value assigned inside
			// GetLegalDocument reaches this variable even when that call throws later, so the
			// block shows the folder of the failing document, or this placeholder if the failure
			// came first.
			string directoryInfo = "[Not retrieved!]";
			try
			{
				// The Constitution is rendered before the second document's definitions are
				// collected, so its hashtags can only resolve words it defines itself, while the
				// second document can link to definitions of both.
				GetLegalDocument("FH", "Constitution", "Constitution", htmlStringBuilder, out directoryInfo);
				GetLegalDocument("NL", "NewLiberty", "New Liberty Law", htmlStringBuilder, out directoryInfo);
				htmlStringBuilder.AppendLine("<script type=\"text/javascript\">");

				// Pairs every definition ID with the section tag it was defined in, e.g. [CITIZEN,
				// HtmlFH], for use by the page script.
				htmlStringBuilder.AppendLine("DestinationIdPrefixTag = [");
				for (int i = 0; i < _definitionList.Count; i++)
				{
					// A separator goes before every entry but the first, so the array has no
					// trailing comma.
					if (i > 0) htmlStringBuilder.Append(",\r\n");
					Definition definition = _definitionList[i];
					htmlStringBuilder.Append("[\"" + definition.ID + "\",\"" + definition.DestinationPrefixTag + "\"]");
				}
				htmlStringBuilder.AppendLine("];");

				string constitutionUrl = Request.Url.AbsoluteUri;
				// Drops the query string so the emitted address is the bare page URL.
				if (constitutionUrl.Contains("?")) constitutionUrl = constitutionUrl.Split('?')[0];
				htmlStringBuilder.AppendLine("ConstitutionUrl = \"" + constitutionUrl + "\";");

				htmlStringBuilder.AppendLine("HighlightHashTaggedElement_Inner();");
				// P, taken from the posted form or else the query string, names a section to show;
				// it is JavaScript-encoded because it is written inside a string literal.
				string toSwitchPrefixTag = GetFormVariable("P");
				if (!string.IsNullOrEmpty(toSwitchPrefixTag)) htmlStringBuilder.AppendLine("SwitchToSection(\"" + HttpUtility.JavaScriptStringEncode(toSwitchPrefixTag) + "\");");

				// H names an element ID: the script sets the location fragment to it and passes
				// its handle and a background color to SetBackgroundColorPlusChildren.
				string hashTag = GetFormVariable("H");
				if (!string.IsNullOrEmpty(hashTag))
				{
					string encodedHashTag = HttpUtility.JavaScriptStringEncode(hashTag);
					htmlStringBuilder.AppendLine("window.location = \"#" + encodedHashTag + "\";");
					htmlStringBuilder.AppendLine("SetBackgroundColorPlusChildren(GetObjectHandle(\"" + encodedHashTag + "\"), \"#fefbbf\");");
				}


				htmlStringBuilder.AppendLine("</script>");
			}
			catch (Exception ex)
			{
				// Any failure keeps the HTML built so far and appends an error block with the
				// exception message and the directory summary.
				LogException(ex);
				htmlStringBuilder.AppendLine("<hr>ERROR<hr><span style=\"color:red;\">Please notify Jordan Blake @555-010-0100 regarding the below error</span><hr>" + ex.Message + "<br>directoryInfo: " + directoryInfo);
			}
			return htmlStringBuilder.ToString();
		}
		private void GetLegalDocument(string sectionTagSnippet, string sourceFilePrefix, string documentLabel, StringBuilder htmlStringBuilder, out string directoryInfo)
		{
			// The {0} placeholder is filled later with the newest version text, e.g.
			// NewLiberty-{0}.txt becomes NewLiberty-1.2.txt.
			string sourceFilepath = Path.Combine(Request.PhysicalApplicationPath, "Jordan", "FreedomHaven", sourceFilePrefix + "-{0}.txt");
			StringBuilder versionListHtmlStringBuilder = new StringBuilder();
			string fileDirectory = Path.GetDirectoryName(sourceFilepath);

			// Computed before anything else can fail, so the caller's error block can show what
			// the folder held.
			directoryInfo = GetPlainTextHtml(GetDirectoryStructureSummary(fileDirectory));
			// Returns the version text of the highest-numbered file and fills the version list
			// HTML; throws when no file name parses as a number.
			string version = GetFileVersionInfo(fileDirectory, sourceFilePrefix, versionListHtmlStringBuilder);

			string tableOfContentsHtml;
			string textOnly_DoNotCare;

			string completeSectionTag = "Html" + sectionTagSnippet;
			string display = string.Empty;
			// Only the first document's section starts visible; the others stay hidden until
			// script shows them.
			if (sectionTagSnippet != "FH") display = " style='display:none;'";

			htmlStringBuilder.AppendLine("<div id='" + completeSectionTag + "Div'" + display + "> ");

			string textFile = GetTextFile(String.Format(sourceFilepath, version));

			int lastBulletIndentLevel_DoNotCare = 0;
			// First pass: only registers definitions and builds the table of contents; its HTML
			// and plain text are discarded, but it must run before the render pass, whose
			// definition and hashtag lookups throw for words not yet registered.
			GetFormattedHtml(textFile, true, false, completeSectionTag, ref lastBulletIndentLevel_DoNotCare, out textOnly_DoNotCare, out tableOfContentsHtml);

			// Reset because the first pass may have changed it through ref.
			lastBulletIndentLevel_DoNotCare = 0;
			string decoratedPlainTextOutput, tableOfContentsHtml_DoNotCare;
			// Second pass: renders with the first line as a centered heading, hands in the first
			// pass's table of contents to be inserted near the top, and yields the plain text for
			// the text view; AddBullets then turns bullet-marked lines into nested lists.
			htmlStringBuilder.Append(AddBullets(GetFormattedHtml(textFile, tableOfContentsHtml, false, true, completeSectionTag, ref lastBulletIndentLevel_DoNotCare, out decoratedPlainTextOutput, out tableOfContentsHtml_DoNotCare), completeSectionTag));
			htmlStringBuilder.AppendLine("</ul>");

			htmlStringBuilder.AppendLine("<br><hr>");
			htmlStringBuilder.AppendLine("<br><br><br><br><br><br><br><br><br><br>");
			htmlStringBuilder.AppendLine("<br><br><br><br><br><br><br><br><br><br>");
			htmlStringBuilder.AppendLine("<br><br><br><br><br><br><br><br><br><br>");
			htmlStringBuilder.AppendLine("<br><br><br><br><br><br><br><br><br><br>");
			htmlStringBuilder.AppendLine("<br><br><br><br><br><br><br><br><br><br>");
			htmlStringBuilder.AppendLine("</div>");

			// Hidden plain-text view of the same document, HTML-escaped with line breaks kept.
			htmlStringBuilder.AppendLine("<div id='Text" + sectionTagSnippet + "Div' style='display:none;'>");
			htmlStringBuilder.AppendLine(GetPlainTextHtml(decoratedPlainTextOutput));
			htmlStringBuilder.AppendLine("</div>");

			// Hidden list of every parsed version, newest first, with links to the raw files.
			htmlStringBuilder.AppendLine("<div id='Version" + sectionTagSnippet + "Div' style='display:none;'>");
			htmlStringBuilder.AppendLine("Here are all versions of the " + documentLabel + ".  <b>Warning</b>: Source files are stored in Unicode UTF-8 text format and include code to let the webpage know how to display the information as an interactive HTML web page.<br><br>Previous versions contain errors fixed in the later versions, and should not be used.  Past versions provided so that changes can be seen between versions using various online/offline comparison tools.<hr>");
			htmlStringBuilder.AppendLine(versionListHtmlStringBuilder.ToString());
			htmlStringBuilder.AppendLine("</div>");
		}

		#region FormattedText
		/// <summary>
		/// Splits the rendered HTML at each &lt;br&gt; and rebuilds it line by line: bullet lines
		/// become li elements, ul tags open or close to match the change in level, and other lines
		/// keep the previous level so they continue the current item. Example: '* A&lt;br&gt;
		/// &amp;nbsp;- B&lt;br&gt;C&lt;br&gt;&lt;br&gt;' gives &lt;ul&gt;&lt;li&gt; A&lt;/li&gt;,
		/// then &lt;ul&gt;&lt;li&gt; B&lt;/li&gt;, then C&lt;br&gt; still at level 2, and the final
		/// empty line closes both lists.
		/// </summary>
		private string AddBullets(string inputText, string currentPrefixTag)
		{
			StringBuilder htmlStringBuilder = new StringBuilder();
			try
			{
				List<string> lines = new List<string>();
				for (int i = 0; i < inputText.Length; )
				{
					// Each piece runs up to the next <br> or the end, and the search resumes just
					// past the four tag characters, so a trailing <br> adds no extra empty line.
					int newLineStartingIndex = inputText.IndexOf("<br>", i);
					if (newLineStartingIndex == -1) newLineStartingIndex = inputText.Length;
					string line = inputText.Substring(i, newLineStartingIndex - i);
					lines.Add(line);
					i = newLineStartingIndex + 4; // 4 is the length of <br>
				}

				int lastBulletIndentLevel = 0;
				foreach (string line in lines)
				{
					bool shouldGoToNextLine = true;
					string newLine = line;
					int bulletLevel = 0;
					int stringLength;
					// Empty lines and headings force level 0, which closes every open list before
					// them.
					if (string.IsNullOrEmpty(newLine) || newLine.StartsWith("<h1") || newLine.StartsWith("<h2")) // ignore headers
					{
						bulletLevel = 0;
					}
					else
					{
						// The level comes from the marker at the line start: '* ' is 1, two spaces
						// (or ' &nbsp;') then '- ' is 2, four spaces then '+ ' is 3; stringLength
						// is the marker length cut off below.
						bulletLevel = GetBulletLevel(ref newLine, 0, out stringLength);
						if (bulletLevel > 0)
						{
							// The ID comes from the line's text with tags and entities removed,
							// e.g. '* Free press' gives LI_FRE_PRE.
							string id = GetIdFromText("LI", GetTextFromHtml(line));
							newLine = "<li ID=\"" + id + "\"" + GetShareHtml(currentPrefixTag, id) + "> " + newLine.Substring(stringLength) + "</li>\r\n";
							// A list item ends its own line, so no <br> follows it.
							shouldGoToNextLine = false;
						}
						else
						{
							// Continuation text stays inside the current list.
							bulletLevel = lastBulletIndentLevel;
						}
					}

					// One </ul> per level dropped; such a line then gets no extra break.
					if (bulletLevel < lastBulletIndentLevel)
					{
						for (int i = 0; i < lastBulletIndentLevel - bulletLevel; i++)
						{
							htmlStringBuilder.Append("</ul>");
							shouldGoToNextLine = false;
						}
					}
					// One <ul> per level gained goes in front of the line, so a jump from 0 to 2
					// opens two lists at once.
					if (bulletLevel > lastBulletIndentLevel)
					{
						for (int i = 0; i < bulletLevel - lastBulletIndentLevel; i++)
						{
							newLine = "<ul>" + newLine;
						}
					}
					htmlStringBuilder.Append(newLine);
					if (shouldGoToNextLine) htmlStringBuilder.Append("<br>\r\n");
					lastBulletIndentLevel = bulletLevel;
				}
				return htmlStringBuilder.ToString();
			}
			catch (Exception ex)
			{
				// On failure the partial result plus the message is returned rather than thrown.
				htmlStringBuilder.Append("<hr>" + ex.Message);
				LogException(ex);
				return htmlStringBuilder.ToString();
			}
		}
		/// <summary>
		/// Renders text without collecting definitions, without the heading treatment and without a
		/// table of contents, discarding the plain text.
		/// </summary>
		private string GetFormattedHtml(string textFile, string currentPrefixTag)
		{
			int lastBulletIndentLevel_DoNotCare = 0;
			string textOnly_DoNotCare, tableOfContentsHtml_DoNotCare;
			return GetFormattedHtml(textFile, false, false, currentPrefixTag, ref lastBulletIndentLevel_DoNotCare, out textOnly_DoNotCare, out tableOfContentsHtml_DoNotCare);
		}

		/// <summary>
		/// Returns link markup around the flag image at the given pixel height.
		/// </summary>
		private string GetFlagIcon(int height)
		{
			return " <a href=\"http://FreedomHaven.example\"><img src=\"http://maker.example/Jordan/FreedomHaven/flag.png\" title=\"Freedom Haven Flag\" algin=\"bottom\" height=\"" + height + "\" /></a>";
		}
		/// <summary>
		/// Set while a paragraph span opened at a line start is still open; it lives on the page so
		/// recursive and later calls see it, and the next line break in a render pass closes the
		/// span.
		/// </summary>
		private bool _spanLeftOpen = false;
		/// <summary>
		/// Same as the full overload with no table of contents to insert.
		/// </summary>
		private string GetFormattedHtml(string inputText, bool shouldOnlyGetDefinitions, bool shouldHighlightFirstLine, string currentPrefixTag, ref int lastBulletIndentLevel, out string textOnly, out string tableOfContentsHtml)
		{
			return GetFormattedHtml(inputText, string.Empty, shouldOnlyGetDefinitions, shouldHighlightFirstLine, currentPrefixTag, ref lastBulletIndentLevel, out textOnly, out tableOfContentsHtml);
		}
		/// <summary>
		/// Scans the text one position at a time: URL and special-character handlers consume as
		/// many characters as they recognize, and anything else is copied to both the HTML and the
		/// plain text. previousTableOfContentsHtml is inserted at most once, lastBulletIndentLevel
		/// is shared with the caller through ref, and the table of contents built along the way
		/// comes back through tableOfContentsHtml.
		/// </summary>
		private string GetFormattedHtml(string inputText, string previousTableOfContentsHtml, bool shouldOnlyGetDefinitions, bool shouldHighlightFirstLine, string currentPrefixTag, ref int lastBulletIndentLevel, out string textOnly, out string tableOfContentsHtml)
		{
			StringBuilder htmlStringBuilder = new StringBuilder();
			StringBuilder tableOfContentsHtmlStringBuilder = new StringBuilder();
			// Holds links for definitions met since the last heading, attached to the current
			// contents entry when that entry is capped off.
			StringBuilder definitionListHtmlStringBuilder = new StringBuilder(); // end of TOC list

			// Counts line breaks so the inserted table of contents waits until past the fifth
			// line.
			int lineCount = 1;
			// The h1 opened here is closed at the first line break by CheckForCharacter, which
			// also clears the flag.
			if (shouldHighlightFirstLine) htmlStringBuilder.Append("<h1 align=\"center\">");

			StringBuilder textOnlyStringBuilder = new StringBuilder();
			for (int i = 0; i < inputText.Length; )
			{
				// URLs are recognized only where their prefix starts; a bare site domain gets a
				// small flag after its link, while the same domain written with http is caught by
				// the third check and gets none.
				if (CheckForUrl("FreedomHaven.example", htmlStringBuilder, textOnlyStringBuilder, ref inputText, ref i))
				{
					htmlStringBuilder.Append(" " + GetFlagIcon(15));
				}
				else if (CheckForUrl("goo.gl/", htmlStringBuilder, textOnlyStringBuilder, ref inputText, ref i)) { }
				else if (CheckForUrl("http", htmlStringBuilder, textOnlyStringBuilder, ref inputText, ref i)) { }
				else if (CheckForCharacter(htmlStringBuilder, textOnlyStringBuilder, tableOfContentsHtmlStringBuilder, ref definitionListHtmlStringBuilder, shouldOnlyGetDefinitions, currentPrefixTag, ref shouldHighlightFirstLine, ref inputText, ref i, ref lastBulletIndentLevel, ref previousTableOfContentsHtml, ref lineCount)) { }
				else
				{
					// Ordinary characters, single spaces included, are copied unchanged.
					htmlStringBuilder.Append(inputText[i]);
					textOnlyStringBuilder.Append(inputText[i]);
					i++;
				}
			}

			// Closes any lists still counted in lastBulletIndentLevel.
			for (int j = 0; j < lastBulletIndentLevel; j++) htmlStringBuilder.Append("</ul>");

			tableOfContentsHtml = string.Empty;
			if (tableOfContentsHtmlStringBuilder.Length > 0)
			{
				// The last heading's entry is capped here because no later heading does it.
				CapOffTableOfContentsHtmlStringBuilder(tableOfContentsHtmlStringBuilder, ref definitionListHtmlStringBuilder);
				tableOfContentsHtml = "<h2>TABLE OF CONTENTS</h2>(Hover over individual words to see summary, and click on the words to go to that section)<ul>" + tableOfContentsHtmlStringBuilder.ToString() + "</ul><hr><br>";
			}

			textOnly = textOnlyStringBuilder.ToString();
			// Headings are written as '<h2 ...> Title<br>----<br>'; replacing the underline and
			// its breaks closes the heading, so Rights over a ---- line becomes <h2 ...>
			// Rights</h2>.
			return htmlStringBuilder.ToString().Replace("<br>----<br>", "</h2>");
		}
		/// <summary>
		/// A named term with synonyms, its rendered and plain text, and the section tag of the
		/// document that defined it.
		/// </summary>
		public class Definition
		{
			public List<Definition> ParentDefinitionList;
			public string ID = string.Empty;
			public List<string> LowercaseWordList = new List<string>();
			/// <summary>
			/// Plain text used as the hover title of every link to the term.
			/// </summary>
			public string textOnlyDefinition = string.Empty;
			public string htmlDefinition = string.Empty;
			/// <summary>
			/// Section tag, e.g. HtmlFH, of the document whose definition pass created the entry;
			/// compared with the current section to decide whether following a link switches
			/// documents.
			/// </summary>
			public string DestinationPrefixTag = string.Empty;

			public Definition(List<Definition> parentDefinitionList, List<string> lowercaseWordList, string destinationPrefixTag)
			{
				this.ParentDefinitionList = parentDefinitionList;
				// Registers itself at construction, so creating a Definition is enough for
				// FindDefinition to see it.
				this.ParentDefinitionList.Add(this);

				// The ID is the first name uppercased without spaces, underscores or hyphens, e.g.
				// 'freedom of speech' gives FREEDOMOFSPEECH; the list must hold at least one name
				// or this indexing throws.
				ID = lowercaseWordList[0].ToUpper().Replace(" ", "").Replace("_", "").Replace("-", "");
				LowercaseWordList = lowercaseWordList;
				DestinationPrefixTag = destinationPrefixTag;
			}
		}
		/// <summary>
		/// Finds files named prefix-version.txt, parses each version as a decimal, writes the
		/// version list HTML and returns the text of the highest version. Example:
		/// Constitution-0.5.txt and Constitution-1.2.txt give 0.5 and 1.2, return '1.2', and list
		/// 1.2 above 0.5.
		/// </summary>
		private string GetFileVersionInfo(string fileDirectory, string filePrefix, StringBuilder versionListHtmlStringBuilder)
		{
			string[] foundFiles = Directory.GetFiles(fileDirectory, filePrefix + "-*.txt");
			string filePrefixHyphen = filePrefix.ToLower() + "-";

			decimal latestVersion = -1m;
			string latestVersionString = "[Not found!]";

			SortedDictionary<decimal, string> sortedFileList = new SortedDictionary<decimal, string>();
			foreach (string filenamePath in foundFiles)
			{
				string filename = Path.GetFileName(filenamePath);
				// The version text is the lowercased file name with the prefix, hyphen and .txt
				// removed; names that do not parse are skipped.
				string versionString = filename.ToLower().Replace(filePrefixHyphen, "").Replace(".txt", "");

				decimal version;
				if (decimal.TryParse(versionString, out version))
				{
					// Two names with the same numeric value, such as 1.0 and 1.00, make Add throw.
					sortedFileList.Add(version, filename);
					if (version > latestVersion)
					{
						latestVersion = version;
						latestVersionString = versionString;
					}
				}
			}

			// -1 means nothing parsed; ThrowNewException throws itself, so execution never
			// continues past it.
			if (latestVersion == -1m) ThrowNewException("Couldn't find any " + filePrefix + "*.txt files!");
			// Keys come out in ascending order and each is inserted at the front, which leaves the
			// newest version first.
			foreach (decimal version in sortedFileList.Keys)
			{
				string filename = sortedFileList[version];
				// The file's creation time is shown as its upload time.
				string additionalInfo = " Uploaded " + new FileInfo(fileDirectory + "//" + filename).CreationTime;
				// The href is the bare file name, so it resolves relative to the page, and each
				// version gets its own target window name.
				versionListHtmlStringBuilder.Insert(0, "<li><a href=\"" + filename + "\" target=\"_new" + version + "\">" + filename + "</a>" + additionalInfo + "</li>\r\n");
			}
			versionListHtmlStringBuilder.Insert(0, "<ul>\r\n");
			versionListHtmlStringBuilder.Append("</ul>\r\n");

			return latestVersionString;
		}

		/// <summary>
		/// When the text at index starts with the given prefix, ignoring case, writes a link for
		/// the whole token up to the next space, CR or LF (or the end), copies the token to the
		/// plain text and moves index past it; otherwise returns false and changes nothing.
		/// </summary>
		private bool CheckForUrl(string urlStartsWith, StringBuilder htmlStringBuilder, StringBuilder textOnlyStringBuilder, ref string textFile, ref int index)
		{
			if ((textFile.Length - index) < urlStartsWith.Length) return false;
			if (textFile.Substring(index, urlStartsWith.Length).ToLower() != urlStartsWith.ToLower()) return false;

			int urlEndingIndex = textFile.Length; // could be length of the textfile
			int closestEndingMarkerIndex = textFile.IndexOf(' ', index);
			// The nearest of the three terminators wins, so punctuation directly after a URL stays
			// part of it.
			if (closestEndingMarkerIndex != -1 && closestEndingMarkerIndex < urlEndingIndex) urlEndingIndex = closestEndingMarkerIndex;
			closestEndingMarkerIndex = textFile.IndexOf('\r', index);
			if (closestEndingMarkerIndex != -1 && closestEndingMarkerIndex < urlEndingIndex) urlEndingIndex = closestEndingMarkerIndex;
			closestEndingMarkerIndex = textFile.IndexOf('\n', index);
			if (closestEndingMarkerIndex != -1 && closestEndingMarkerIndex < urlEndingIndex) urlEndingIndex = closestEndingMarkerIndex;

			string urlDisplayed = textFile.Substring(index, urlEndingIndex - index);
			string urlTag = urlDisplayed;
			if (!urlTag.ToLower().StartsWith("http")) urlTag = "http://" + urlTag;

			htmlStringBuilder.Append("<a style=\"color:#0000FF;text-decoration:underline;\" target=\"_new\" href=\"" + urlTag + "\">" + urlDisplayed + "</a>");
			textOnlyStringBuilder.Append(urlDisplayed);
			index = urlEndingIndex;
			return true;
		}
		/// <summary>
		/// Handles the character at index when it is special, appending its HTML and plain text and
		/// advancing index; after each line break it also decides how the next line starts: a table
		/// of contents insertion, an h2 when the line after it is ----, or a paragraph span.
		/// Returns false with index unchanged for ordinary characters so the caller copies them.
		/// Most parameters are ref because the method moves the scanner and updates the first-line
		/// flag, list level, pending table of contents and definition link builder.
		/// </summary>
		private bool CheckForCharacter(StringBuilder htmlStringBuilder, StringBuilder textOnlyStringBuilder, StringBuilder tableOfContentsHtmlStringBuilder, ref StringBuilder definitionListHtmlStringBuilder, bool shouldOnlyGetDefinitions, string currentPrefixTag, ref bool shouldHighlightFirstLine, ref string textFile, ref int index, ref int lastBulletIndentLevel, ref string previousTableOfContentsHtml, ref int lineCount)
		{
			string outputString = string.Empty; // if the character doesn't contain anything interesting, we do nothing
			char currentCharacter = textFile[index];

			string extraSpace = string.Empty;
			string textOnly = string.Empty;
			bool shouldntAddToPlainText = false;
			int endingBracketIndex;
			switch (currentCharacter)
			{
				// A lone LF is one line break.
				case '\n':
					index++;
					outputString = "<br>";
					lineCount++;
					break;
				// CRLF is consumed as one break; extraSpace keeps the LF for the plain text.
				case '\r':
					if ((index + 1) < textFile.Length && textFile[index + 1] == '\n')
					{
						extraSpace = "\n";
						index++;
					}
					index++;
					outputString = "<br>";
					lineCount++;
					break;
				// Markup characters are escaped in the HTML; the plain text keeps the raw
				// character.
				case '&': index++; outputString = "&amp;"; break;
				case '>': index++; outputString = "&gt;"; break;
				case '<': index++; outputString = "&lt;"; break;
				// {G opens a green italic span and consumes both characters; any other { opens a
				// red span and consumes only the brace. No brace reaches the plain text, and }
				// closes the span.
				case '{':
					if ((index + 1) < textFile.Length)
					{
						switch (textFile[index + 1].ToString().ToUpper())
						{
							case "G":
								outputString = "<span style=\"color:#007F00;font-style:italic;\">";
								index++;
								break;
						}
					}
					if (string.IsNullOrEmpty(outputString))
					{
						outputString = "<span style=\"color:red\">";
					}
					shouldntAddToPlainText = true;
					index++;
					break;
				case '}':
					outputString = "</span>";
					shouldntAddToPlainText = true;
					index++;
					break;
				// Straight and curly double quotes all become &quot; in the HTML.
				case '"':
				case '“':
				case '”':
					index++;
					outputString = "&quot;";
					break;
				case '\'':
				case '’':
					index++;
					outputString = "&#39;";
					break;
				// Two spaces become ' &nbsp;' so the browser keeps both; a single space is left to
				// the caller.
				case ' ':
					if ((index + 1) < textFile.Length && textFile[index + 1] == ' ')
					{
						index += 2;
						outputString = " &nbsp;";
						extraSpace = " ";
					}
					break;
				// A '[name;synonym;text]' block is replaced by its rendered definition, and
				// scanning resumes after the closing bracket, or past the end if there is none.
				case '[':
					string definitionCode = ProcessDefinitionCode(ref textFile, ref index, out endingBracketIndex);
					outputString = AddNewDefinition(definitionCode, shouldOnlyGetDefinitions, definitionListHtmlStringBuilder, currentPrefixTag, ref lastBulletIndentLevel, out textOnly);
					index = endingBracketIndex + 1;
					break;
				case ']':
					// ThrowNewException throws itself; the throw keyword only tells the compiler
					// this case does not fall through.
					throw ThrowNewException("Closing bracket ] found (at index " + index + ") without a corresponding opening bracket [!");
				// A hashtag runs from after # to the nearest of these delimiters or the end, e.g.
				// '#free_speech, and' gives free_speech, shown as 'free speech' and looked up as a
				// definition name.
				case '#':
					int closestEndingMarkerIndex = textFile.Length;
					FindClosestMarkerIndex(ref textFile, ',', index, ref closestEndingMarkerIndex);
					FindClosestMarkerIndex(ref textFile, ' ', index, ref closestEndingMarkerIndex);
					FindClosestMarkerIndex(ref textFile, '\r', index, ref closestEndingMarkerIndex);
					FindClosestMarkerIndex(ref textFile, '\n', index, ref closestEndingMarkerIndex);
					FindClosestMarkerIndex(ref textFile, '.', index, ref closestEndingMarkerIndex);
					FindClosestMarkerIndex(ref textFile, '/', index, ref closestEndingMarkerIndex); // This means you can't have a # tag after a URL.  Deal with it.
					FindClosestMarkerIndex(ref textFile, '"', index, ref closestEndingMarkerIndex);
					FindClosestMarkerIndex(ref textFile, '”', index, ref closestEndingMarkerIndex);
					FindClosestMarkerIndex(ref textFile, ')', index, ref closestEndingMarkerIndex);
					FindClosestMarkerIndex(ref textFile, ':', index, ref closestEndingMarkerIndex);
					FindClosestMarkerIndex(ref textFile, '{', index, ref closestEndingMarkerIndex);
					FindClosestMarkerIndex(ref textFile, '}', index, ref closestEndingMarkerIndex);
					outputString = ProcessHashTag(textFile.Substring(index + 1, closestEndingMarkerIndex - (index + 1)), shouldOnlyGetDefinitions, currentPrefixTag, out textOnly);
					index = closestEndingMarkerIndex;
					break;
			}

			// Only handled characters reach this block; the steps below key on the output being or
			// containing a line break.
			if (!string.IsNullOrEmpty(outputString))
			{
				if (outputString == "<br>")
				{
					// The first line break ends the first line's heading, adding the large flag
					// before closing the h1.
					if (shouldHighlightFirstLine)
					{
						outputString = " " + GetFlagIcon(26) + "</h1>" + outputString;
						shouldHighlightFirstLine = false;
					}
					if (textFile.Length > index)
					{
						// A blank line, seen as another break right at index, closes one list
						// level.
						if (textFile[index] == '\r' || textFile[index] == '\n')
						{
							if (lastBulletIndentLevel > 0)
							{
								lastBulletIndentLevel--;
								htmlStringBuilder.Append("</ul>");
							}
						}
					}
				}
				// An open paragraph span is closed before the break is written, in render passes
				// only.
				if (outputString.Contains("<br>") && !shouldOnlyGetDefinitions && _spanLeftOpen)
				{
					htmlStringBuilder.Append("</span>");
					_spanLeftOpen = false;
				}
				htmlStringBuilder.Append(outputString);
				if (!shouldntAddToPlainText)
				{
					// Definitions and hashtags supply their own plain text; other handled
					// characters add the raw character plus the LF kept for CRLF.
					if (!string.IsNullOrEmpty(textOnly)) textOnlyStringBuilder.Append(textOnly);
					else textOnlyStringBuilder.Append(currentCharacter.ToString() + extraSpace);
				}

				if (outputString.Contains("<br>"))
				{
					if (!string.IsNullOrEmpty(previousTableOfContentsHtml))
					{
						// The definition pass's table of contents is inserted once, at the fifth
						// line break or before the first heading, whichever comes first.
						if (lineCount > 5)
						{
							htmlStringBuilder.AppendLine(previousTableOfContentsHtml);
							previousTableOfContentsHtml = string.Empty;
						}
					}

					// Finds where the line after the upcoming one starts, so newLine is the
					// upcoming line's text including its break characters, with # removed and
					// underscores turned into spaces.
					int newLineBeginningIndex = GetStartingIndexOfNewLine(ref textFile, index);
					if (newLineBeginningIndex > index)
					{
						string newLine = textFile.Substring(index, newLineBeginningIndex - index).Replace("#", "").Replace("_", " ");

						// A ---- line under the upcoming line makes it a heading: the h2 opens
						// here, the previous contents entry is capped with its definitions, and a
						// new entry links to the heading's ID.
						if ((newLineBeginningIndex < textFile.Length - 5) && (textFile.Substring(newLineBeginningIndex, 4) == "----"))
						{
							if (!string.IsNullOrEmpty(previousTableOfContentsHtml))
							{
								htmlStringBuilder.AppendLine(previousTableOfContentsHtml);
								previousTableOfContentsHtml = string.Empty;
							}
							string id = GetIdFromText("H2", newLine);
							htmlStringBuilder.Append("<h2 id=\"" + id + "\"" + GetShareHtml(currentPrefixTag, id) + "> ");
							CapOffTableOfContentsHtmlStringBuilder(tableOfContentsHtmlStringBuilder, ref definitionListHtmlStringBuilder);
							tableOfContentsHtmlStringBuilder.AppendLine("<li><a class=\"toc\" href=\"#" + id + "\">" + newLine + "</a>");
						}
						else
						{
							int stringLength;
							// In render passes, a line that is neither a bullet nor a draft notice
							// gets a span whose ID is derived from its plain text.
							if (!shouldOnlyGetDefinitions && !newLine.StartsWith("(Draft Version ") && GetBulletLevel(ref textFile, index, out stringLength) == 0)
							{
								if (_spanLeftOpen) throw LogException(new DataException("Previous span detected unclosed"));

								string newLineTextOnly;
								int lastBulletIndentLevel_DoNotCare = 0;
								string tableOfContentsHtml_DoNotCare;
								// The line is rendered on its own only to get its plain text for
								// the ID; the HTML is discarded.
								GetFormattedHtml(newLine, false, true, currentPrefixTag, ref lastBulletIndentLevel_DoNotCare, out newLineTextOnly, out tableOfContentsHtml_DoNotCare);
								string id = GetIdFromText("S", newLineTextOnly);
								// An ID of just S means the line had no words, as with the ----
								// underline, so no span is opened.
								if (id != "S")
								{
									htmlStringBuilder.Append("<span id=\"" + id + "\"" + GetShareHtml(currentPrefixTag, id) + "> ");
									_spanLeftOpen = true;
								}
							}
						}
					}
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Closes the current contents entry, first appending the definition links collected since,
		/// then starting a new builder; ref lets the caller see the new instance. Does nothing
		/// before the first entry exists, so definitions met before the first heading end up listed
		/// under it.
		/// </summary>
		private void CapOffTableOfContentsHtmlStringBuilder(StringBuilder tableOfContentsHtmlStringBuilder, ref StringBuilder definitionListHtmlStringBuilder)
		{
			if (tableOfContentsHtmlStringBuilder.Length > 0)
			{
				if (definitionListHtmlStringBuilder.Length > 0)
				{
					tableOfContentsHtmlStringBuilder.AppendLine("<br>" + definitionListHtmlStringBuilder.ToString() + "<br>");
					definitionListHtmlStringBuilder = new StringBuilder();
				}
				tableOfContentsHtmlStringBuilder.Append("</li><br>");
			}
		}

		private string GetTextFromHtml(string htmlCode)
		{
			// Drops tags and entities entirely and keeps other characters, e.g. '<b>A&amp;B</b>'
			// gives 'AB'; an unterminated < or & drops the rest of the text.
			if (string.IsNullOrEmpty(htmlCode)) return string.Empty;
			StringBuilder output = new StringBuilder();

			int endingIndex;
			for (int i = 0; i < htmlCode.Length; i++)
			{
				string character = htmlCode.Substring(i, 1);
				switch (character)
				{
					case "&":
						endingIndex = htmlCode.IndexOf(";", i + 1);
						if (endingIndex == -1) { i = htmlCode.Length - 1; break; }
						i = endingIndex;
						break;
					case "<":
						endingIndex = htmlCode.IndexOf(">", i + 1);
						if (endingIndex == -1) { i = htmlCode.Length - 1; break; }
						i = endingIndex;
						break;
					default:
						output.Append(character);
						break;
				}
			}

			return output.ToString();
		}

		private string GetShareHtml(string prefixTag, string hashTag)
		{
			// Returns attribute text marking an element as shareable and calling ShareClick with
			// its section and ID on double click.
			string command = "=\"ShareClick('" + prefixTag + "', '" + hashTag + "');\"";
			return " class=\"share\" ondblclick" + command;
		}

		private string GetIdFromText(string idPref, string text)
		{
			// Builds an ID from the prefix and the first three characters of each word after
			// punctuation is removed or turned into spaces, capped at 22 characters, e.g. 'Free
			// press' with prefix H2 gives H2_FRE_PRE.
			string[] textParts = text.Replace("+", " ").Replace("/", " ").Replace("*", "").Replace(":", "").Replace("-", " ").Replace("–", " ").Replace("_", "").Replace("(", "").Replace(")", "").Replace("\r", "").Replace("\n", "").Replace("#", "").Replace("{G", "").Replace("“", "").Replace("\"", "").ToUpper().Split(' ');
			StringBuilder idStringBuilder = new StringBuilder(idPref);
			for (int i = 0; i < textParts.Length; i++)
			{
				string thisPart = textParts[i];
				if (!string.IsNullOrEmpty(thisPart))
				{
					idStringBuilder.Append("_" + SafeTruncate(thisPart, 3));
				}
			}
			string idText = SafeTruncate(idStringBuilder.ToString(), 22);
			// Truncation can stop right after an underscore, which is then removed: 'Every person
			// shall have equal rights' yields S_EVE_PER_SHA_HAV_EQU_ at 22 characters and ends as
			// S_EVE_PER_SHA_HAV_EQU.
			if (idText.EndsWith("_")) idText = idText.Substring(0, idText.Length - 1);
			return idText;
		}

		private int GetBulletLevel(ref string textFile, int newLineBeginningIndex, out int stringLength)
		{
			// Checks the marker at the given index, accepting raw spaces or the ' &nbsp;' form
			// made from double spaces; no match gives 0.
			if (DoTheNextXCharactersMatch(ref textFile, newLineBeginningIndex, "* ", out stringLength)) return 1;
			if (DoTheNextXCharactersMatch(ref textFile, newLineBeginningIndex, "  - ", out stringLength) || DoTheNextXCharactersMatch(ref textFile, newLineBeginningIndex, " &nbsp;- ", out stringLength)) return 2;
			if (DoTheNextXCharactersMatch(ref textFile, newLineBeginningIndex, "    + ", out stringLength) || DoTheNextXCharactersMatch(ref textFile, newLineBeginningIndex, " &nbsp; &nbsp;+ ", out stringLength)) return 3;
			return 0;
		}

		private string SafeGetSubstring(string text, int startingIndex, int length)
		{
			// Returns up to length characters, or the rest when the range reaches or passes the
			// end, e.g. ('abc', 1, 5) gives 'bc'.
			if (startingIndex + length >= text.Length)
			{
				return text.Substring(startingIndex);
			}
			return text.Substring(startingIndex, length);
		}

		private bool DoTheNextXCharactersMatch(ref string textFile, int index, string stringToMatch, out int stringLength)
		{
			stringLength = stringToMatch.Length;
			// The strict comparison needs at least one character after the match, so a line that
			// is only '* ' is not a bullet.
			if ((index + stringLength) >= textFile.Length) return false;
			if (textFile.Substring(index, stringLength) == stringToMatch) return true;
			return false;
		}

		private string SafeTruncate(string sourceString, int maxLength)
		{
			// Empty input or a non-positive limit gives Empty; a short enough string comes back
			// whole, a longer one as its first maxLength characters.
			if (string.IsNullOrEmpty(sourceString)) return string.Empty;
			if (maxLength <= 0) return string.Empty;
			if (sourceString.Length <= maxLength) return sourceString;
			return sourceString.Substring(0, maxLength);
		}

		private int GetStartingIndexOfNewLine(ref string textFile, int currentIndex)
		{
			// From currentIndex, finds the next CR or LF and skips the run of break characters,
			// returning where the following line starts; with no break ahead the result is the
			// last index.
			int closestIndex = textFile.Length - 1;

			try
			{
				FindClosestMarkerIndex(ref textFile, '\r', currentIndex - 1, ref closestIndex);
				FindClosestMarkerIndex(ref textFile, '\n', currentIndex - 1, ref closestIndex);

				while ((textFile[closestIndex] == '\r' || textFile[closestIndex] == '\n') && closestIndex < textFile.Length - 1) closestIndex++;
				return closestIndex;
			}
			catch (Exception ex)
			{
				// An empty text makes the index lookup throw; the fallback is then Length - 1.
				LogException(ex);
				return textFile.Length - 1;
			}
		}

		private void FindClosestMarkerIndex(ref string textFile, char markerToLookFor, int startingIndex, ref int closestEndingMarkerIndex)
		{
			// Lowers closestEndingMarkerIndex to the first occurrence of the marker after
			// startingIndex when that is nearer and never raises it, so callers seed it with the
			// text length and chain calls for several markers.
			int tempEndingMarkerIndex = -1;
			try
			{
				if (startingIndex + 1 >= textFile.Length) return;

				tempEndingMarkerIndex = textFile.IndexOf(markerToLookFor, startingIndex + 1);
				if ((tempEndingMarkerIndex != -1) && (tempEndingMarkerIndex < closestEndingMarkerIndex)) closestEndingMarkerIndex = tempEndingMarkerIndex;
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
		}

		private string ProcessHashTag(string hashTag, bool shouldOnlyGetDefinitions, string currentPrefixTag, out string textOnly)
		{
			// Underscores become spaces for both display and lookup. Definition passes return only
			// the text, since the target may not be registered yet; render passes build a link
			// whose title is the definition's plain text.
			string underlinedText = hashTag.Replace("_", " ");
			textOnly = underlinedText;
			if (shouldOnlyGetDefinitions)
			{
				return underlinedText;
			}
			else
			{
				string htmlTitleText, fakeUrl;
				string jsCode = GetDefinitionJavaScript(underlinedText, currentPrefixTag, true, out htmlTitleText, out fakeUrl);
				return "<a href=\"" + fakeUrl + "\" onclick=\"" + jsCode + "\" title=\"" + htmlTitleText + "\">" + underlinedText + "</a>";
			}
		}
		private string ProcessDefinitionCode(ref string textFile, ref int index, out int endingBracketIndex)
		{
			// Returns the text between [ and the next ], with endingBracketIndex at the ]; without
			// one, the rest of the text is taken and endingBracketIndex is the text length.
			endingBracketIndex = textFile.IndexOf(']', index + 1);
			if (endingBracketIndex == -1) endingBracketIndex = textFile.Length; // in case the user never closes off a definition bracket
			return textFile.Substring(index + 1, endingBracketIndex - index - 1);
		}
		private string AddNewDefinition(string definitionCode, bool shouldOnlyGetDefinitions, StringBuilder definitionListHtmlStringBuilder, string currentPrefixTag, ref int lastBulletIndentLevel, out string textOnlyString)
		{
			// Parses 'name;synonym;...;text': every part but the last is a name, the first
			// non-empty one being the main name. The definition pass creates and registers a
			// Definition, or returns the stored one when a name is known; the render pass looks it
			// up by main name and wraps its rendering in a span with ID DEF_ plus the ID. Both
			// passes add a hashtag link for the main name to the contents definition list.
			// Example: '[Citizen;citizens;A person who...]' yields ID CITIZEN.
			if (string.IsNullOrEmpty(definitionCode)) throw ThrowNewException("Required definitionCode was null/empty!");
			Definition newDef = null;

			string[] definitionParts = definitionCode.Split(';');
			// At least one ; is required, and the definition text itself cannot contain one.
			if (definitionParts.Length < 2) throw ThrowNewException("definitionCode was contructed incorrectly and is missing expected separaters!\r\ndefinitionCode: " + definitionCode);

			List<string> lowercaseWordList = new List<string>();
			string thisDefinitionName = string.Empty;
			string tableOfContentsHtml;
			for (int i = 0; i < definitionParts.Length - 1; i++) // -1 because the actual definiton is the last command
			{
				string currentText = definitionParts[i];

				if (!string.IsNullOrEmpty(currentText))
				{
					// store the main word as the name (not a synonym)
					if (string.IsNullOrEmpty(thisDefinitionName)) thisDefinitionName = currentText;
					currentText = currentText.ToLower();

					if (shouldOnlyGetDefinitions)
					{
						// if we've already defined this word, then there's no reason to add it to a new definition. :)
						if (_lowercaseMasterListOfDefinedWords.Contains(currentText))
						{
							// Returns the earlier definition's stored HTML and plain text without
							// creating a new entry.
							newDef = FindDefinition(currentText);
							if (newDef == null) throw ThrowNewException(currentText + " was already previously definied, but we can't find an existing Definition for it!  Perhaps the word appears twice in the same definition?");

							textOnlyString = newDef.textOnlyDefinition;
							return newDef.htmlDefinition;
						}
						_lowercaseMasterListOfDefinedWords.Add(currentText);
					}

					lowercaseWordList.Add(currentText);
				}
			}

			if (shouldOnlyGetDefinitions)
			{
				// Created with the current section tag, which decides whether links from the other
				// document switch sections.
				newDef = new Definition(_definitionList, lowercaseWordList, currentPrefixTag);
			}
			else
			{
				// In render passes the entry must already exist from the definition pass, or
				// FindDefinition throws.
				newDef = FindDefinition(thisDefinitionName);
			}
			string tagStart = string.Empty;
			string tagEnd = string.Empty;
			if (!shouldOnlyGetDefinitions)
			{
				string hashtag = "DEF_" + newDef.ID;
				tagStart = "<span id=\"" + hashtag + "\"" + GetShareHtml(newDef.DestinationPrefixTag, hashtag) + ">";
				tagEnd = "</span>";
			}
			// The definition text is rendered recursively with the same pass flag, sharing the
			// list level through ref.
			newDef.htmlDefinition = tagStart + GetFormattedHtml(definitionParts[definitionParts.Length - 1], shouldOnlyGetDefinitions, false, currentPrefixTag, ref lastBulletIndentLevel, out textOnlyString, out tableOfContentsHtml) + tagEnd; // -1 because the actual definiton is the last command

			newDef.textOnlyDefinition = textOnlyString;
			if (definitionListHtmlStringBuilder.Length > 0) definitionListHtmlStringBuilder.Append(", ");
			// Relies on newDef already being registered, because ProcessHashTag with false looks
			// the name up.
			definitionListHtmlStringBuilder.Append(ProcessHashTag(thisDefinitionName, false, currentPrefixTag, out tableOfContentsHtml));
			return newDef.htmlDefinition;
		}
		private string GetDefinitionJavaScript(string word, string currentPrefixTag, bool allowAlert, out string htmlTitleText, out string fakeUrl)
		{
			// Looks up the word, throwing when it is undefined, and returns onclick script calling
			// SwitchToHashTag with the ID and its #DEF_ anchor, plus a fragment href and a hover
			// title. For a definition from the other section the script asks for confirmation
			// first when allowAlert is set, and the title starts with a warning.
			Definition definition = FindDefinition(word);
			string preDialog = string.Empty;
			string warning = string.Empty;

			if (definition.DestinationPrefixTag != currentPrefixTag)
			{
				if (allowAlert) preDialog = "if (confirm('Switching documents to display definition...')) ";
				warning = "**** Definition from different " + definition.DestinationPrefixTag + " document! ****\r\n-----\r\n";
			}

			// Double quotes are escaped because the title goes into a double-quoted attribute.
			htmlTitleText = warning + definition.textOnlyDefinition.Replace("\"", "&quot;");
			fakeUrl = "#DEF_" + definition.ID;
			return preDialog + "SwitchToHashTag('" + definition.ID + "','#DEF_" + definition.ID + "');";
		}
		private Definition FindDefinition(string wordToLookUp)
		{
			// Case-insensitive linear search over every name and synonym of every definition,
			// returning the first match; throws on empty input or no match.
			if (string.IsNullOrEmpty(wordToLookUp)) throw ThrowNewException("Required wordToLookUp not provided!");
			wordToLookUp = wordToLookUp.ToLower();
			foreach (Definition tempDef in _definitionList)
			{
				foreach (string tempWord in tempDef.LowercaseWordList)
				{
					if (tempWord == wordToLookUp) return tempDef;
				}
			}
			throw ThrowNewException("No definition for [" + wordToLookUp + "] found!");
		}

		#endregion FormattedText

		#region Utility Functions


		/// <summary>
		/// Throws a new exception.
		/// </summary>
		public Exception ThrowNewException(string errorMessage)
		{
			// Always throws; the Exception return type lets callers write throw
			// ThrowNewException(...) so the compiler treats the call as ending the path.
			throw LogException(new DataException(errorMessage));
		}

		/// <summary>
		/// Logs the exception.
		/// </summary>
		public Exception LogException(Exception exception)
		{
			// Returns the given exception unchanged so it can be thrown in the same expression.
			return exception;
		}

		/// <summary>
		/// Adds the specified HTML to the target panel.
		/// </summary>
		public void AddHtmlToPanel(Panel panel, string panelName, string htmlCode)
		{
			// The HTML becomes the inner content of the only cell of a one-row table, inserted
			// without encoding; the cell ID is panelName plus _PanelHtmlCell.
			HtmlTableCell cell = new HtmlTableCell();
			cell.ID = panelName + "_PanelHtmlCell";
			cell.InnerHtml = htmlCode;

			HtmlTableRow gridRow = new HtmlTableRow();
			gridRow.Cells.Add(cell);

			HtmlTable htmlTable = new HtmlTable();
			htmlTable.Rows.Add(gridRow);

			panel.Controls.Add(htmlTable);
		}

		/// <summary>
		/// Removes a null value and returns Empty instead.
		/// </summary>
		public string RemoveNull(string value)
		{
			// Null and empty both come back as Empty.
			if (string.IsNullOrEmpty(value)) return string.Empty;
			return value;
		}

		/// <summary>
		/// Gets the plain text HTML.
		/// </summary>
		public string GetPlainTextHtml(string text)
		{
			StringBuilder cleanText = new StringBuilder(text);
			// & is replaced first so entities added later are not escaped again, and line endings
			// are folded to CR before becoming <br> so CRLF gives one break, e.g. 'a', CRLF, 'b
			// c' gives 'a<br>b &nbsp;c'.
			return cleanText.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\r\n", "\r").Replace("\n", "\r").Replace("\r", "<br>").Replace("  ", " &nbsp;").Replace("\"", "&quot;").Replace("“", "&quot;").Replace("”", "&quot;").Replace("'", "&#39;").Replace("’", "&#39;").ToString();
		}

		/// <summary>
		/// Gets the directory structure summary.
		/// </summary>
		public string GetDirectoryStructureSummary(string directoryPath)
		{
			// Prefixes the summary with the path; a null path gives just ': '.
			return RemoveNull(directoryPath) + ": " + GetDirectoryStructureSummary(directoryPath, 0);
		}

		/// <summary>
		/// Gets the directory structure summary.
		/// </summary>
		public string GetDirectoryStructureSummary(string directoryPath, int levelIndex)
		{
			// Lists at most five files and five subfolders per folder, recursing into each
			// subfolder with two more dots of indent per level, and counts the rest, e.g. seven
			// files show five names then '... (2 more files)'. Errors return what was gathered
			// plus the message instead of throwing.
			if (string.IsNullOrEmpty(directoryPath)) return string.Empty;

			StringBuilder directoryStructureSummary = new StringBuilder();
			try
			{
				if (!Directory.Exists(directoryPath)) return "Directory doesn't eixst!";
				int maxFileOrDirectoryFilesToReport = 5;

				string[] files = Directory.GetFiles(directoryPath);
				string[] foundDirectories = Directory.GetDirectories(directoryPath);
				string newLine = "\r\n" + string.Empty.PadLeft(levelIndex * 2, '.');
				directoryStructureSummary.Append(Path.GetFileName(directoryPath) + " (" + files.Length + " files, " + foundDirectories.Length + " folders)");
				for (int i = 0; i < files.Length && i < maxFileOrDirectoryFilesToReport; i++)
				{
					directoryStructureSummary.Append(newLine + " * " + SafeGetFileNameAndSizeFromPath(files[i], true));
				}
				if (files.Length > maxFileOrDirectoryFilesToReport) directoryStructureSummary.Append(newLine + "* ... (" + (files.Length - maxFileOrDirectoryFilesToReport) + " more files)");
				for (int i = 0; i < foundDirectories.Length && i < maxFileOrDirectoryFilesToReport; i++)
				{
					directoryStructureSummary.Append(newLine + "- " + RemoveNull(GetDirectoryStructureSummary(foundDirectories[i], levelIndex + 1)));
				}
				if (foundDirectories.Length > maxFileOrDirectoryFilesToReport) directoryStructureSummary.Append(newLine + "- ... (" + (foundDirectories.Length - maxFileOrDirectoryFilesToReport) + " more directories)");

				return directoryStructureSummary.ToString();
			}
			catch (Exception ex)
			{
				return "\r\n" + directoryStructureSummary.ToString() + "\r\nUnable to directory info for: " + directoryPath + "\r\n" + ex.Message;
			}
		}

		/// <summary>
		/// Gets the filename from the path.
		/// </summary>
		public string SafeGetFileNameAndSizeFromPath(string filePath, bool shouldIncludeExtraInformation)
		{
			// Returns just the file name; a null or empty path gives an empty name.
			string fileName = Path.GetFileName(RemoveNull(filePath));
			return fileName;
		}

		/// <summary>
		/// Gets a posted form value, falling back to the query string.
		/// </summary>
		public string GetFormVariable(string formVariableName)
		{
			// A form value takes precedence over the query string; missing from both gives Empty.
			string formValue = Request.Form[formVariableName];
			if (string.IsNullOrEmpty(formValue))
			{
				formValue = Request.QueryString[formVariableName];
				if (string.IsNullOrEmpty(formValue)) formValue = string.Empty;
			}

			return formValue;
		}

		public string GetTextFile(string filenamePath)
		{
			// Reads the whole file as UTF-8.
			return File.ReadAllText(filenamePath, System.Text.Encoding.UTF8);
		}
		#endregion Utility Functions
	}
}
