/*
 * Stand-in for the Windows and product DLLs that the code calls through DllImport. Each
 * assembly's .config maps those DLLs to this library with a Mono dllmap. Strings arrive in
 * UTF-8, as Mono marshals CharSet.Auto here.
 */
#include <stdint.h>
#include <string.h>
#include <sys/statvfs.h>
#include <sys/utsname.h>
#include <stddef.h>
#include <stdio.h>
#include <stdlib.h>
#include <strings.h>
#include <unistd.h>

/* kernel32: the free and total bytes of the file system that holds the path. */
int GetDiskFreeSpaceEx(const char *directory, unsigned long long *freeBytesAvailable,
		unsigned long long *totalNumberOfBytes, unsigned long long *totalNumberOfFreeBytes)
{
	struct statvfs fs;

	if (statvfs(directory, &fs) != 0)
		return 0;
	*freeBytesAvailable = (unsigned long long)fs.f_bavail * fs.f_frsize;
	*totalNumberOfBytes = (unsigned long long)fs.f_blocks * fs.f_frsize;
	*totalNumberOfFreeBytes = (unsigned long long)fs.f_bfree * fs.f_frsize;
	return 1;
}

typedef struct {
	uint16_t wProcessorArchitecture;
	uint16_t wReserved;
	uint32_t dwPageSize;
	void *lpMinimumApplicationAddress;
	void *lpMaximumApplicationAddress;
	uintptr_t dwActiveProcessorMask;
	uint32_t dwNumberOfProcessors;
	uint32_t dwProcessorType;
	uint32_t dwAllocationGranularity;
	uint16_t wProcessorLevel;
	uint16_t wProcessorRevision;
} SYSTEM_INFO;

/* kernel32: the machine's processor architecture (0 x86, 9 x64, 0xFFFF other) and sizes. */
void GetNativeSystemInfo(SYSTEM_INFO *info)
{
	struct utsname name;
	long processors = sysconf(_SC_NPROCESSORS_ONLN);

	memset(info, 0, sizeof *info);
	uname(&name);
	if (strcmp(name.machine, "x86_64") == 0)
		info->wProcessorArchitecture = 9;
	else if (name.machine[0] == 'i' && strcmp(name.machine + 2, "86") == 0)
		info->wProcessorArchitecture = 0;
	else
		info->wProcessorArchitecture = 0xFFFF;
	info->dwPageSize = (uint32_t)sysconf(_SC_PAGESIZE);
	info->dwAllocationGranularity = 65536;
	info->dwNumberOfProcessors = (uint32_t)processors;
	info->dwActiveProcessorMask = processors >= 64 ? ~(uintptr_t)0 : ((uintptr_t)1 << processors) - 1;
}

void GetSystemInfo(SYSTEM_INFO *info)
{
	GetNativeSystemInfo(info);
}

/*
 * user32, for a second instance that looks for the first one's window. The X display keeps no
 * Win32 window list to search, so no window is ever found: the caller reports that the running
 * instance is in another session.
 */
void *FindWindow(const char *className, const char *windowName)
{
	return NULL;
}

int IsIconic(void *window)
{
	return 0;
}

int OpenIcon(void *window)
{
	return 0;
}

int SetForegroundWindow(void *window)
{
	return 0;
}

/*
 * kernel32: a key of an INI file section, or the default, into the buffer (UTF-8 here), at most
 * size - 1 bytes of it; the length written.
 */
unsigned int GetPrivateProfileString(const char *section, const char *key, const char *defaultValue,
		char *buffer, unsigned int size, const char *fileName)
{
	char line[4096], current[256] = "";
	const char *value = defaultValue ? defaultValue : "";
	char found[4096];
	FILE *f = fopen(fileName, "r");

	while (f && fgets(line, sizeof line, f)) {
		char *start = line, *end;
		line[strcspn(line, "\r\n")] = 0;
		while (*start == ' ' || *start == '\t')
			start++;
		if (*start == '[' && (end = strchr(start, ']'))) {
			*end = 0;
			snprintf(current, sizeof current, "%s", start + 1);
		} else if ((end = strchr(start, '=')) && strcasecmp(current, section) == 0) {
			char *name_end = end;
			while (name_end > start && (name_end[-1] == ' ' || name_end[-1] == '\t'))
				name_end--;
			*name_end = 0;
			if (strcasecmp(start, key) == 0) {
				char *v = end + 1;
				while (*v == ' ' || *v == '\t')
					v++;
				snprintf(found, sizeof found, "%s", v);
				value = found;
				break;
			}
		}
	}
	if (f)
		fclose(f);
	if (size == 0)
		return 0;
	snprintf(buffer, size, "%s", value);
	return (unsigned int)strlen(buffer);
}

static void utf16_to_utf8(const uint16_t *in, char *out, size_t size)
{
	size_t n = 0;
	for (; in && *in && n + 4 < size; in++) {
		uint32_t c = *in;
		if (c < 0x80)
			out[n++] = c;
		else if (c < 0x800) {
			out[n++] = 0xc0 | c >> 6;
			out[n++] = 0x80 | (c & 0x3f);
		} else {
			out[n++] = 0xe0 | c >> 12;
			out[n++] = 0x80 | (c >> 6 & 0x3f);
			out[n++] = 0x80 | (c & 0x3f);
		}
	}
	out[n] = 0;
}

/* kernel32, wide: as GetPrivateProfileString, with UTF-16 strings (values of ASCII text). */
unsigned int GetPrivateProfileStringW(const uint16_t *section, const uint16_t *key, const uint16_t *defaultValue,
		uint16_t *buffer, unsigned int size, const uint16_t *fileName)
{
	char s[256], k[256], d[1024], f[4096], value[4096];
	unsigned int length, i;

	utf16_to_utf8(section, s, sizeof s);
	utf16_to_utf8(key, k, sizeof k);
	utf16_to_utf8(defaultValue, d, sizeof d);
	utf16_to_utf8(fileName, f, sizeof f);
	length = GetPrivateProfileString(s, k, d, value, sizeof value, f);
	if (size == 0)
		return 0;
	if (length > size - 1)
		length = size - 1;
	for (i = 0; i < length; i++)
		buffer[i] = (unsigned char)value[i];
	buffer[length] = 0;
	return length;
}

/*
 * The Exchange server detector (xs2knfo): the roles of this server, as the Exchange stand-in's
 * $STANDIN_DIR/exchange.txt gives them ("IsMailboxServer=True" and so on).
 */
static int exchange_setting(const char *name)
{
	char path[4096], line[1024];
	const char *dir = getenv("STANDIN_DIR");
	size_t n = strlen(name);
	int result = 0;
	FILE *f;

	snprintf(path, sizeof path, "%s/exchange.txt", dir ? dir : ".");
	if (!(f = fopen(path, "r")))
		return 0;
	while (fgets(line, sizeof line, f))
		if (strncasecmp(line, name, n) == 0 && line[n] == '=')
			result = strncasecmp(line + n + 1, "true", 4) == 0;
	fclose(f);
	return result;
}

int xs2knfo_setuphlp_ise2k7orlater(void)
{
	return exchange_setting("IsMailboxServer") || exchange_setting("IsHubTransportServer") || exchange_setting("IsEdgeServer")
		|| exchange_setting("IsUnifiedMessagingServer") || exchange_setting("IsClientAccessServer");
}

int xs2knfo_setuphlp_ise2k7_mailboxserver(void)
{
	return exchange_setting("IsMailboxServer");
}

int xs2knfo_setuphlp_ise2k7_hubtransportserver(void)
{
	return exchange_setting("IsHubTransportServer");
}

int xs2knfo_setuphlp_ise2k7_edgeserver(void)
{
	return exchange_setting("IsEdgeServer");
}

int xs2knfo_setuphlp_unifiedmessagingserver(void)
{
	return exchange_setting("IsUnifiedMessagingServer");
}

int xs2knfo_setuphlp_clientaccessserver(void)
{
	return exchange_setting("IsClientAccessServer");
}

/*
 * The perimeter resolver (PerimRes_x64): the MX hosts of each domain of a comma-separated list,
 * and their IPv4 addresses, asked of the DNS server of /etc/resolv.conf (or of the one named by
 * the environment variable STANDIN_DNS_SERVER). The addresses come back as one comma-separated
 * BSTR, laid out as Mono reads and frees it (a 4-byte byte length before UTF-16 text).
 */
#include <arpa/inet.h>
#include <arpa/nameser.h>
#include <netdb.h>
#include <resolv.h>

static int perim_query(res_state rs, const char *name, int type, ns_msg *msg, unsigned char *answer, int size)
{
	int n = res_nquery(rs, name, ns_c_in, type, answer, size);
	return n > 0 && ns_initparse(answer, n, msg) == 0 ? ns_msg_count(*msg, ns_s_an) : 0;
}

static void perim_add(char *list, size_t size, int *count, const unsigned char *rdata)
{
	char ip[INET_ADDRSTRLEN], *p;
	size_t n;

	inet_ntop(AF_INET, rdata, ip, sizeof ip);
	n = strlen(ip);
	for (p = list; (p = strstr(p, ip)); p += n)
		if ((p == list || p[-1] == ',') && (p[n] == ',' || p[n] == 0))
			return;
	if (strlen(list) + n + 2 > size)
		return;
	if (*list)
		strcat(list, ",");
	strcat(list, ip);
	(*count)++;
}

static int perim_is_local(const char *ip)
{
	char host[256];
	struct addrinfo hints = { 0 }, *ai, *a;
	int local = strncmp(ip, "127.", 4) == 0;

	hints.ai_family = AF_INET;
	if (!local && gethostname(host, sizeof host) == 0 && getaddrinfo(host, NULL, &hints, &ai) == 0) {
		for (a = ai; a; a = a->ai_next) {
			char text[INET_ADDRSTRLEN];
			inet_ntop(AF_INET, &((struct sockaddr_in *)a->ai_addr)->sin_addr, text, sizeof text);
			local |= strcmp(text, ip) == 0;
		}
		freeaddrinfo(ai);
	}
	return local;
}

int GetMXRecordsList(const char *domains, int *count, void **bstr, int *local_is_perimeter, int *multiple_perimeters)
{
	struct __res_state rs;
	unsigned char answer[4096], answer2[4096];
	char list[4096] = "", mx[NS_MAXDNAME], *copy, *domain, *save, *ip;
	const char *server = getenv("STANDIN_DNS_SERVER");
	ns_msg msg, msg2;
	ns_rr rr, rr2;
	int i, j, n, m, local = 0;
	size_t len;
	unsigned int *out;

	*count = 0;
	*local_is_perimeter = 0;
	*multiple_perimeters = 0;
	memset(&rs, 0, sizeof rs);
	if (res_ninit(&rs) != 0)
		return -1;
	if (server) {
		rs.nscount = 1;
		rs.nsaddr_list[0].sin_family = AF_INET;
		rs.nsaddr_list[0].sin_port = htons(53);
		inet_pton(AF_INET, server, &rs.nsaddr_list[0].sin_addr);
	}
	copy = strdup(domains);
	for (domain = strtok_r(copy, ",", &save); domain; domain = strtok_r(NULL, ",", &save)) {
		n = perim_query(&rs, domain, ns_t_mx, &msg, answer, sizeof answer);
		for (i = 0; i < n; i++) {
			if (ns_parserr(&msg, ns_s_an, i, &rr) != 0 || ns_rr_type(rr) != ns_t_mx
				|| ns_name_uncompress(ns_msg_base(msg), ns_msg_end(msg), ns_rr_rdata(rr) + 2, mx, sizeof mx) < 0)
				continue;
			m = perim_query(&rs, mx, ns_t_a, &msg2, answer2, sizeof answer2);
			for (j = 0; j < m; j++)
				if (ns_parserr(&msg2, ns_s_an, j, &rr2) == 0 && ns_rr_type(rr2) == ns_t_a && ns_rr_rdlen(rr2) == 4)
					perim_add(list, sizeof list, count, ns_rr_rdata(rr2));
		}
	}
	free(copy);
	res_nclose(&rs);

	copy = strdup(list);
	for (ip = strtok_r(copy, ",", &save); ip; ip = strtok_r(NULL, ",", &save))
		local |= perim_is_local(ip);
	free(copy);
	*local_is_perimeter = *count == 0 || local;
	*multiple_perimeters = *count > 1;

	len = strlen(list);
	if (!(out = malloc(sizeof(unsigned int) + (len + 1) * 2)))
		return -1;
	out[0] = (unsigned int)(len * 2);
	for (i = 0; i <= (int)len; i++)
		((unsigned short *)(out + 1))[i] = (unsigned char)list[i];
	*bstr = out + 1;
	return 0;
}
