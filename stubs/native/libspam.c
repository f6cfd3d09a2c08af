/*
 * Stand-in for the product's native token database (LibSpam), as LibSpamNET declares it: two
 * tables, ham and spam, each counting the tokens of the messages given to it (runs of letters,
 * digits, bytes of UTF-8 sequences and ' - _ $ ! @ ., lower-cased, of 3 to 40 bytes). A flush adds
 * each table's counts to its token file, one "token count" line per token, and empties the table.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define BUCKETS 4096
#define MAX_TOKEN 40

typedef struct token {
	struct token *next;
	unsigned count;
	char text[];
} token;

typedef struct {
	token **buckets;
} ls_table;

typedef struct {
	ls_table ham;
	ls_table spam;
} ls_native;

static unsigned hash(const char *s, size_t n)
{
	unsigned h = 5381;
	while (n--)
		h = h * 33 + (unsigned char)*s++;
	return h % BUCKETS;
}

static void add(ls_table *t, const char *s, size_t n, unsigned count)
{
	token **bucket, *k;

	if (!t->buckets && !(t->buckets = calloc(BUCKETS, sizeof(token *))))
		return;
	bucket = &t->buckets[hash(s, n)];
	for (k = *bucket; k; k = k->next)
		if (strlen(k->text) == n && !memcmp(k->text, s, n)) {
			k->count += count;
			return;
		}
	if (!(k = malloc(sizeof(token) + n + 1)))
		return;
	memcpy(k->text, s, n);
	k->text[n] = 0;
	k->count = count;
	k->next = *bucket;
	*bucket = k;
}

static void clear(ls_table *t)
{
	size_t i;
	token *k, *next;

	if (!t->buckets)
		return;
	for (i = 0; i < BUCKETS; i++)
		for (k = t->buckets[i]; k; k = next) {
			next = k->next;
			free(k);
		}
	free(t->buckets);
	t->buckets = NULL;
}

static int is_token_char(unsigned char c)
{
	return isalnum(c) || c >= 0x80 || strchr("'-_$!@.", c) != NULL;
}

ls_native *LibSpamCreate(void)
{
	return calloc(1, sizeof(ls_native));
}

void LibSpamDestroy(ls_native *native)
{
	clear(&native->ham);
	clear(&native->spam);
	free(native);
}

void LibSpamTableExtract(ls_table *t, const char *text, unsigned length)
{
	char buf[MAX_TOKEN];
	unsigned i = 0;
	size_t n;

	while (i < length) {
		while (i < length && !is_token_char((unsigned char)text[i]))
			i++;
		for (n = 0; i < length && is_token_char((unsigned char)text[i]); i++, n++)
			if (n < MAX_TOKEN)
				buf[n] = (char)tolower((unsigned char)text[i]);
		if (n >= 3 && n <= MAX_TOKEN)
			add(t, buf, n, 1);
	}
}

static int flush_table(ls_table *t, const char *file)
{
	char line[128], text[MAX_TOKEN + 1];
	unsigned count;
	size_t i;
	token *k;
	FILE *f = fopen(file, "r");

	if (f) {
		while (fgets(line, sizeof line, f))
			if (sscanf(line, "%40s %u", text, &count) == 2)
				add(t, text, strlen(text), count);
		fclose(f);
	}
	if (!(f = fopen(file, "w")))
		return -1;
	if (t->buckets)
		for (i = 0; i < BUCKETS; i++)
			for (k = t->buckets[i]; k; k = k->next)
				fprintf(f, "%s %u\n", k->text, k->count);
	clear(t);
	return fclose(f) == 0 ? 0 : -1;
}

int LibSpamAPIFlush(ls_native *native, const char *ham_file, const char *spam_file)
{
	int ham = flush_table(&native->ham, ham_file);
	int spam = flush_table(&native->spam, spam_file);
	return ham || spam ? -1 : 0;
}

int lstrlenA(const char *text)
{
	return text ? (int)strlen(text) : 0;
}
