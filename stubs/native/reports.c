/*
 * Stand-in for the product's report library (reports.dll) that the spam digests call. The report
 * store it reads is the file spamrecords.txt in the folder named by STANDIN_DIR: one blocked mail
 * a line, "date<TAB>sender<TAB>recipient<TAB>subject<TAB>reason", the date as
 * "YYYY-MM-DD HH:MM:SS" local time. Results are UTF-16 XML fragments allocated here and freed by
 * the Free* calls.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct {
	double dStartDate;
	double dEndDate;
	uint8_t bSpamList;
	uint8_t bIncludeUsers;
	uint8_t bSpamDistribution;
	uint8_t bTotals;
	uint16_t *lpUserList;
} DigestContextStructure;

typedef struct {
	uint16_t *xmlData;
} AdminData;

typedef struct {
	uint16_t *userAddress;
	uint16_t *xmlData;
} UserData;

typedef struct {
	double date;
	char *field[5]; /* date, sender, recipient, subject, reason */
} Record;

typedef struct {
	char *text;
	size_t length, size;
} Buffer;

static void append(Buffer *b, const char *s, size_t n)
{
	if (b->length + n + 1 > b->size) {
		b->size = (b->length + n + 1) * 2;
		b->text = realloc(b->text, b->size);
	}
	memcpy(b->text + b->length, s, n);
	b->length += n;
	b->text[b->length] = 0;
}

static void append_text(Buffer *b, const char *s)
{
	append(b, s, strlen(s));
}

static void append_escaped(Buffer *b, const char *s)
{
	for (; *s; s++) {
		if (*s == '<')
			append_text(b, "&lt;");
		else if (*s == '>')
			append_text(b, "&gt;");
		else if (*s == '&')
			append_text(b, "&amp;");
		else if (*s == '"')
			append_text(b, "&quot;");
		else
			append(b, s, 1);
	}
}

static char *to_utf8(const uint16_t *s)
{
	Buffer b = { 0 };
	append(&b, "", 0);
	for (; s && *s; s++) {
		uint32_t c = *s;
		char out[4];
		if (c >= 0xd800 && c < 0xdc00 && s[1] >= 0xdc00 && s[1] < 0xe000)
			c = 0x10000 + ((c - 0xd800) << 10) + (*++s - 0xdc00);
		if (c < 0x80) {
			out[0] = c;
			append(&b, out, 1);
		} else if (c < 0x800) {
			out[0] = 0xc0 | c >> 6; out[1] = 0x80 | (c & 0x3f);
			append(&b, out, 2);
		} else if (c < 0x10000) {
			out[0] = 0xe0 | c >> 12; out[1] = 0x80 | (c >> 6 & 0x3f); out[2] = 0x80 | (c & 0x3f);
			append(&b, out, 3);
		} else {
			out[0] = 0xf0 | c >> 18; out[1] = 0x80 | (c >> 12 & 0x3f); out[2] = 0x80 | (c >> 6 & 0x3f); out[3] = 0x80 | (c & 0x3f);
			append(&b, out, 4);
		}
	}
	return b.text;
}

static uint16_t *to_utf16(const char *s)
{
	const unsigned char *p = (const unsigned char *)s;
	uint16_t *out = malloc((strlen(s) + 1) * sizeof(uint16_t)), *o = out;
	while (*p) {
		uint32_t c = *p++;
		if (c >= 0xf0 && p[0] && p[1] && p[2]) {
			c = (c & 0x07) << 18 | (p[0] & 0x3f) << 12 | (p[1] & 0x3f) << 6 | (p[2] & 0x3f);
			p += 3;
		} else if (c >= 0xe0 && p[0] && p[1]) {
			c = (c & 0x0f) << 12 | (p[0] & 0x3f) << 6 | (p[1] & 0x3f);
			p += 2;
		} else if (c >= 0xc0 && p[0]) {
			c = (c & 0x1f) << 6 | (p[0] & 0x3f);
			p += 1;
		}
		if (c >= 0x10000) {
			*o++ = 0xd800 + ((c - 0x10000) >> 10);
			*o++ = 0xdc00 + ((c - 0x10000) & 0x3ff);
		} else
			*o++ = c;
	}
	*o = 0;
	return out;
}

/* Days since 1899-12-30, as an OLE automation date counts them. */
static double ole_date(const char *text)
{
	int y, m, d, hh = 0, mm = 0, ss = 0;
	if (sscanf(text, "%d-%d-%d %d:%d:%d", &y, &m, &d, &hh, &mm, &ss) < 3)
		return -1e9;
	y -= m <= 2;
	long era = (y >= 0 ? y : y - 399) / 400;
	long yoe = y - era * 400;
	long doy = (153 * (m + (m > 2 ? -3 : 9)) + 2) / 5 + d - 1;
	long doe = yoe * 365 + yoe / 4 - yoe / 100 + doy;
	long days = era * 146097 + doe - 719468; /* since 1970-01-01 */
	return days + 25569 + (hh * 3600 + mm * 60 + ss) / 86400.0;
}

/* Reads every record of the store; the caller frees them with free_records. */
static Record *read_records(int *count)
{
	const char *dir = getenv("STANDIN_DIR");
	char path[4096], line[8192];
	Record *records = NULL;
	FILE *f;

	*count = 0;
	if (!dir)
		return NULL;
	snprintf(path, sizeof path, "%s/spamrecords.txt", dir);
	if (!(f = fopen(path, "r")))
		return NULL;
	while (fgets(line, sizeof line, f)) {
		Record r;
		char *p = line;
		int i;
		line[strcspn(line, "\r\n")] = 0;
		for (i = 0; i < 5; i++) {
			r.field[i] = p;
			if (!p)
				break;
			p = strchr(p, '\t');
			if (p)
				*p++ = 0;
		}
		if (i < 5 || !*line)
			continue;
		for (i = 0; i < 5; i++)
			r.field[i] = strdup(r.field[i]);
		r.date = ole_date(r.field[0]);
		records = realloc(records, (*count + 1) * sizeof(Record));
		records[(*count)++] = r;
	}
	fclose(f);
	return records;
}

static void free_records(Record *records, int count)
{
	for (int i = 0; i < count; i++)
		for (int j = 0; j < 5; j++)
			free(records[i].field[j]);
	free(records);
}

/* The records in the context's date range, for one recipient or (user NULL) for all. */
static uint16_t *digest_xml(const DigestContextStructure *ctx, const char *user)
{
	int count, total = 0;
	Record *records = read_records(&count);
	Buffer xml = { 0 }, list = { 0 };
	const char **reasons = calloc(count + 1, sizeof(char *));
	int *reasonCounts = calloc(count + 1, sizeof(int)), reasonTotal = 0;
	char number[32];
	uint16_t *result;

	append(&xml, "", 0);
	append(&list, "", 0);
	if (user) {
		append_text(&xml, "<USER>");
		append_escaped(&xml, user);
		append_text(&xml, "</USER>");
	}
	for (int i = 0; i < count; i++) {
		Record *r = &records[i];
		int k;
		if (r->date < ctx->dStartDate || r->date > ctx->dEndDate || (user && strcasecmp(r->field[2], user) != 0))
			continue;
		total++;
		for (k = 0; k < reasonTotal && strcmp(reasons[k], r->field[4]) != 0; k++)
			;
		if (k == reasonTotal)
			reasons[reasonTotal++] = r->field[4];
		reasonCounts[k]++;
		append_text(&list, "<MAIL><DATE>");
		append_escaped(&list, r->field[0]);
		append_text(&list, "</DATE><SENDER>");
		append_escaped(&list, r->field[1]);
		append_text(&list, "</SENDER><RECIPIENT>");
		append_escaped(&list, r->field[2]);
		append_text(&list, "</RECIPIENT><SUBJECT>");
		append_escaped(&list, r->field[3]);
		append_text(&list, "</SUBJECT><REASON>");
		append_escaped(&list, r->field[4]);
		append_text(&list, "</REASON></MAIL>");
	}
	if (ctx->bTotals) {
		snprintf(number, sizeof number, "<TOTAL>%d</TOTAL>", total);
		append_text(&xml, number);
	}
	if (ctx->bSpamDistribution) {
		append_text(&xml, "<SPAMDIST>");
		for (int k = 0; k < reasonTotal; k++) {
			append_text(&xml, "<REASON name=\"");
			append_escaped(&xml, reasons[k]);
			snprintf(number, sizeof number, "\">%d</REASON>", reasonCounts[k]);
			append_text(&xml, number);
		}
		append_text(&xml, "</SPAMDIST>");
	}
	if (ctx->bSpamList) {
		append_text(&xml, "<SPAMLIST>");
		append_text(&xml, list.text);
		append_text(&xml, "</SPAMLIST>");
	}
	result = to_utf16(xml.text);
	free(xml.text);
	free(list.text);
	free(reasons);
	free(reasonCounts);
	free_records(records, count);
	return result;
}

int GetAdminDigestXML(DigestContextStructure *ctx, AdminData *data)
{
	data->xmlData = digest_xml(ctx, NULL);
	return 0;
}

int GetUserDigestXML(DigestContextStructure *ctx, UserData *data)
{
	char *user = to_utf8(data->userAddress);
	data->xmlData = digest_xml(ctx, user);
	free(user);
	return 0;
}

int FreeUserDigestData(UserData *data)
{
	free(data->xmlData);
	data->xmlData = NULL;
	return 0;
}

int FreeAdminDigestData(AdminData *data)
{
	free(data->xmlData);
	data->xmlData = NULL;
	return 0;
}

/* Whether the ';'-separated list names the address. */
static int listed(const char *list, const char *address)
{
	size_t n = strlen(address);
	for (const char *p = list; *p; ) {
		const char *end = strchr(p, ';');
		size_t len = end ? (size_t)(end - p) : strlen(p);
		if (len == n && strncasecmp(p, address, n) == 0)
			return 1;
		p += len + (end != NULL);
	}
	return 0;
}

/* The recipients of the store, each once, that the list includes or does not exclude. */
uint16_t *GetUserList(int bIncludeUsers, const uint16_t *lpcwUsersList)
{
	int count;
	Record *records = read_records(&count);
	char *list = to_utf8(lpcwUsersList);
	Buffer users = { 0 };
	uint16_t *result;

	append(&users, "", 0);
	for (int i = 0; i < count; i++) {
		const char *address = records[i].field[2];
		int seen = 0;
		for (int j = 0; j < i && !seen; j++)
			seen = strcasecmp(records[j].field[2], address) == 0;
		if (seen || listed(list, address) != (bIncludeUsers != 0))
			continue;
		if (users.length)
			append_text(&users, ";");
		append_text(&users, address);
	}
	result = to_utf16(users.text);
	free(users.text);
	free(list);
	free_records(records, count);
	return result;
}

void FreeUserList(uint16_t *list)
{
	free(list);
}
