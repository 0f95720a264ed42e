<%@ Page Language="C#" Inherits="BelsaLix.FreedomHaven.Constitution" %>
<!DOCTYPE html>
<html>
<head>
	<meta charset="utf-8" />
	<title>Freedom Haven Constitution</title>
	<script type="text/javascript">
		var SectionTags = ["HtmlFH", "TextFH", "VersionFH", "HtmlNL", "TextNL", "VersionNL"];

		function GetObjectHandle(id)
		{
			return document.getElementById(id);
		}

		function SetBackgroundColorPlusChildren(element, color)
		{
			if (!element) return;
			element.style.backgroundColor = color;
			var children = element.getElementsByTagName("*");
			for (var i = 0; i < children.length; i++) children[i].style.backgroundColor = color;
		}

		function SwitchToSection(tag)
		{
			for (var i = 0; i < SectionTags.length; i++)
			{
				GetObjectHandle(SectionTags[i] + "Div").style.display = (SectionTags[i] == tag) ? "" : "none";
			}
		}

		function HighlightHashTaggedElement_Inner()
		{
			if (window.location.hash.length > 1) SetBackgroundColorPlusChildren(GetObjectHandle(window.location.hash.substring(1)), "#fefbbf");
		}

		function SwitchToHashTag(definitionId, hashTag)
		{
			for (var i = 0; i < DestinationIdPrefixTag.length; i++)
			{
				if (DestinationIdPrefixTag[i][0] == definitionId) SwitchToSection(DestinationIdPrefixTag[i][1]);
			}
			window.location = hashTag;
			SetBackgroundColorPlusChildren(GetObjectHandle(hashTag.substring(1)), "#fefbbf");
		}

		function ShareClick(tag, id)
		{
			if (window.event) window.event.stopPropagation(); // the innermost element's link only
			prompt("Link to share (copy it):", ConstitutionUrl + "?P=" + tag + "&H=" + id);
		}
	</script>
</head>
<body>
	<a href="#" onclick="SwitchToSection('HtmlFH'); return false;">Constitution</a> |
	<a href="#" onclick="SwitchToSection('TextFH'); return false;">Constitution (text)</a> |
	<a href="#" onclick="SwitchToSection('VersionFH'); return false;">Constitution versions</a> |
	<a href="#" onclick="SwitchToSection('HtmlNL'); return false;">New Liberty Law</a> |
	<a href="#" onclick="SwitchToSection('TextNL'); return false;">New Liberty Law (text)</a> |
	<a href="#" onclick="SwitchToSection('VersionNL'); return false;">New Liberty Law versions</a>
	<hr>
	<asp:Panel ID="MainPanel" runat="server" />
</body>
</html>
