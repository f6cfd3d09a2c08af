// Asks the user to confirm an action; the button posts back only on OK.
function confirm_dialog(msg) {
	return window.confirm(msg);
}

// Shows or hides the envelope rows of the preview, and names the other choice on the link.
function envelope_info(showText, hideText) {
	var rows = document.getElementsByClassName('envelope');
	var link = document.getElementById('lnkEnvelopeInfo');
	var show = rows.length > 0 && rows[0].style.display == 'none';
	for (var i = 0; i < rows.length; i++)
		rows[i].style.display = show ? '' : 'none';
	if (link)
		link.innerHTML = show ? hideText : showText;
	return false;
}
