/*
 * Stand-in for the native SCResultFile.dll, the maker's reader of coupling result files, which
 * can't be had here. This small replacement exports the functions that src/SCResultFile.cs
 * declares and really reads a result file, in a plain text format of its own:
 *
 *   one record a line, its fields separated by spaces or tabs; blank lines and lines that start
 *   with '#' are skipped; names hold no spaces, ';' or '='.
 *     level NAME [PARENT]              a level; one without PARENT is a root level
 *     leveldata NAME LEVEL             data with a value per entry of LEVEL
 *     chartable NAME LEVEL             chartable data recorded at LEVEL, a value per entry
 *     entry LEVEL INDEX PARENT [NAME=VALUE ...]
 *                                      an entry of LEVEL with its INDEX; PARENT is the index of
 *                                      the parent level's entry it belongs to, '-' on a root level;
 *                                      each NAME is level data or chartable data of LEVEL
 *     step N   time T   mode M         the current result step, time and mode (the last one counts)
 *   A level, data or parent entry is declared on an earlier line than the one that names it.
 *
 * Chartable data can be charted by the level it is recorded at and by every level above it; an
 * entry of a level above takes the value of the last recorded entry that belongs to it.
 * Entries start..end of a level are those whose index lies in that range; an index past the
 * level's last entry index is outside the level.
 */
#include <errno.h>
#include <math.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { SC_OK = 0, SC_BAD_INSTANCE = 1, SC_READ_FAILED = 2, SC_UNKNOWN_NAME = 3, SC_BAD_INDEX = 4 };

typedef struct {
    char *name;
    int parent;           /* position of the parent level, -1 for a root level */
    int count, capacity;
    unsigned *index;      /* each entry's index */
    int *parentEntry;     /* each entry's position in the parent level, -1 on a root level */
} Level;

typedef struct {
    char *name;
    int level;
    int chartable;
    int deleted;
    double *values;       /* one per entry of the level, NaN where the file gives none */
} Data;

typedef struct {
    Level *levels;
    int levelCount;
    Data *data;
    int dataCount;
    int step, mode;
    double time;
} Content;

typedef struct {
    char *path;
    Content file;
    double *chartValues;
    unsigned *chartIndices;
    unsigned chartCount;
    char error[1024];
} Instance;

typedef struct {
    char *text;
    size_t length, capacity;
} Text;

static pthread_mutex_t tableLock = PTHREAD_MUTEX_INITIALIZER;
static Instance **table;
static int tableSize;
static char badInstanceError[128];

/* ---- the file ---- */

static void free_content(Content *c)
{
    for (int l = 0; l < c->levelCount; l++) {
        free(c->levels[l].name);
        free(c->levels[l].index);
        free(c->levels[l].parentEntry);
    }
    for (int d = 0; d < c->dataCount; d++) {
        free(c->data[d].name);
        free(c->data[d].values);
    }
    free(c->levels);
    free(c->data);
    memset(c, 0, sizeof *c);
}

static int find_level(const Content *c, const char *name)
{
    for (int l = 0; name && l < c->levelCount; l++)
        if (strcmp(c->levels[l].name, name) == 0)
            return l;
    return -1;
}

static int find_data(const Content *c, const char *name)
{
    for (int d = 0; name && d < c->dataCount; d++)
        if (strcmp(c->data[d].name, name) == 0)
            return d;
    return -1;
}

/* The position of the last entry of the level with that index, or -1. */
static int find_entry(const Level *level, unsigned index)
{
    for (int e = level->count - 1; e >= 0; e--)
        if (level->index[e] == index)
            return e;
    return -1;
}

static int parse_unsigned(const char *text, unsigned *value)
{
    char *end;
    if (!text || *text == '-')
        return 0;
    errno = 0;
    unsigned long v = strtoul(text, &end, 10);
    *value = (unsigned)v;
    return *end == '\0' && end != text && errno == 0 && v <= 0xFFFFFFFFul;
}

static int parse_double(const char *text, double *value)
{
    char *end;
    if (!text)
        return 0;
    *value = strtod(text, &end);
    return *end == '\0' && end != text;
}

static void add_level(Content *c, const char *name, int parent)
{
    c->levels = realloc(c->levels, (c->levelCount + 1) * sizeof *c->levels);
    Level *level = &c->levels[c->levelCount++];
    memset(level, 0, sizeof *level);
    level->name = strdup(name);
    level->parent = parent;
}

static void add_data(Content *c, const char *name, int levelPos, int chartable)
{
    Level *level = &c->levels[levelPos];
    c->data = realloc(c->data, (c->dataCount + 1) * sizeof *c->data);
    Data *d = &c->data[c->dataCount++];
    d->name = strdup(name);
    d->level = levelPos;
    d->chartable = chartable;
    d->deleted = 0;
    d->values = malloc((level->capacity ? level->capacity : 1) * sizeof *d->values);
    for (int e = 0; e < level->count; e++)
        d->values[e] = NAN;
}

static int add_entry(Content *c, int levelPos, unsigned index, int parentEntry)
{
    Level *level = &c->levels[levelPos];
    if (level->count == level->capacity) {
        level->capacity = level->capacity ? level->capacity * 2 : 8;
        level->index = realloc(level->index, level->capacity * sizeof *level->index);
        level->parentEntry = realloc(level->parentEntry, level->capacity * sizeof *level->parentEntry);
        for (int d = 0; d < c->dataCount; d++)
            if (c->data[d].level == levelPos)
                c->data[d].values = realloc(c->data[d].values, level->capacity * sizeof(double));
    }
    for (int d = 0; d < c->dataCount; d++)
        if (c->data[d].level == levelPos)
            c->data[d].values[level->count] = NAN;
    level->index[level->count] = index;
    level->parentEntry[level->count] = parentEntry;
    return level->count++;
}

/* One line's fields, already split off its keyword. Returns NULL, or what is wrong with it. */
static const char *parse_record(Content *c, const char *keyword, char **save, char *detail, size_t size)
{
    char *name = strtok_r(NULL, " \t\r", save), *second = strtok_r(NULL, " \t\r", save);
    if (!name)
        return "incomplete record";
    if (strcmp(keyword, "step") == 0 || strcmp(keyword, "mode") == 0 || strcmp(keyword, "time") == 0) {
        double value;
        if (!parse_double(name, &value))
            return snprintf(detail, size, "bad number '%s'", name), detail;
        if (keyword[0] == 's') c->step = (int)value;
        else if (keyword[0] == 'm') c->mode = (int)value;
        else c->time = value;
        return NULL;
    }
    if (strcmp(keyword, "level") == 0) {
        int parent = second ? find_level(c, second) : -1;
        if (find_level(c, name) >= 0)
            return snprintf(detail, size, "level '%s' is declared twice", name), detail;
        if (second && parent < 0)
            return snprintf(detail, size, "unknown level '%s'", second), detail;
        return add_level(c, name, parent), NULL;
    }
    if (strcmp(keyword, "leveldata") == 0 || strcmp(keyword, "chartable") == 0) {
        int levelPos = find_level(c, second);
        if (!second)
            return "incomplete record";
        if (find_data(c, name) >= 0)
            return snprintf(detail, size, "data '%s' is declared twice", name), detail;
        if (levelPos < 0)
            return snprintf(detail, size, "unknown level '%s'", second), detail;
        return add_data(c, name, levelPos, keyword[0] == 'c'), NULL;
    }
    if (strcmp(keyword, "entry") == 0) {
        int levelPos = find_level(c, name), parentEntry = -1, entry;
        char *parentText = strtok_r(NULL, " \t\r", save);
        unsigned index, parentIndex;
        if (levelPos < 0)
            return snprintf(detail, size, "unknown level '%s'", name), detail;
        if (!parse_unsigned(second, &index) || !parentText)
            return "an entry needs an index and a parent index";
        Level *level = &c->levels[levelPos];
        if (level->parent >= 0) {
            if (!parse_unsigned(parentText, &parentIndex)
                || (parentEntry = find_entry(&c->levels[level->parent], parentIndex)) < 0)
                return snprintf(detail, size, "level '%s' has no entry '%s'", c->levels[level->parent].name,
                                parentText), detail;
        } else if (strcmp(parentText, "-") != 0)
            return snprintf(detail, size, "root level '%s' has no parent entry '%s'", name, parentText), detail;
        entry = add_entry(c, levelPos, index, parentEntry);
        for (char *pair; (pair = strtok_r(NULL, " \t\r", save));) {
            char *equals = strchr(pair, '=');
            int d;
            double value;
            if (equals)
                *equals = '\0';
            if (!equals || (d = find_data(c, pair)) < 0 || c->data[d].level != levelPos)
                return snprintf(detail, size, "'%s' is no data of level '%s'", pair, name), detail;
            if (!parse_double(equals + 1, &value))
                return snprintf(detail, size, "bad number '%s'", equals + 1), detail;
            c->data[d].values[entry] = value;
        }
        return NULL;
    }
    return snprintf(detail, size, "unknown record '%s'", keyword), detail;
}

/* Reads the file into c, which is left empty when the file can't be read. */
static int parse(const char *path, Content *c, char *error, size_t errorSize)
{
    FILE *f = fopen(path, "rb");
    char *buffer = NULL, detail[512];
    size_t length = 0, capacity = 0, got;
    int lineNumber = 0;
    memset(c, 0, sizeof *c);
    if (!f) {
        snprintf(error, errorSize, "Cannot open result file '%s': %s.", path, strerror(errno));
        return SC_READ_FAILED;
    }
    do {
        if (length + 4096 + 1 > capacity)
            buffer = realloc(buffer, capacity = (length + 4096 + 1) * 2);
        got = fread(buffer + length, 1, 4096, f);
        length += got;
    } while (got > 0);
    fclose(f);
    buffer[length] = '\0';
    for (char *line = buffer, *next; line; line = next) {
        char *save, *keyword;
        const char *wrong;
        next = strchr(line, '\n');
        if (next)
            *next++ = '\0';
        lineNumber++;
        keyword = strtok_r(line, " \t\r", &save);
        if (!keyword || keyword[0] == '#')
            continue;
        if ((wrong = parse_record(c, keyword, &save, detail, sizeof detail))) {
            snprintf(error, errorSize, "Cannot read result file '%s', line %d: %s.", path, lineNumber, wrong);
            free(buffer);
            free_content(c);
            return SC_READ_FAILED;
        }
    }
    free(buffer);
    return SC_OK;
}

static int entry_total(const Content *c)
{
    int total = 0;
    for (int l = 0; l < c->levelCount; l++)
        total += c->levels[l].count;
    return total;
}

/* True when upper is the level lower or a level above it. */
static int is_at_or_above(const Content *c, int upper, int lower)
{
    for (int l = lower; l >= 0; l = c->levels[l].parent)
        if (l == upper)
            return 1;
    return 0;
}

/* The position of the entry of the level above that the entry belongs to, or -1. */
static int ancestor_entry(const Content *c, int levelPos, int entry, int upper)
{
    for (int l = levelPos; l != upper; l = c->levels[l].parent) {
        if (l < 0 || entry < 0)
            return -1;
        entry = c->levels[l].parentEntry[entry];
    }
    return entry;
}

/* The data's value at an entry of its own level or of a level above it. */
static double value_at(const Content *c, const Data *d, int levelPos, int entry)
{
    if (levelPos == d->level)
        return d->values[entry];
    for (int r = c->levels[d->level].count - 1; r >= 0; r--)
        if (!isnan(d->values[r]) && ancestor_entry(c, d->level, r, levelPos) == entry)
            return d->values[r];
    return NAN;
}

/* ---- answers and errors ---- */

static void text_add(Text *t, const char *s)
{
    size_t n = strlen(s);
    if (t->length + n + 1 > t->capacity)
        t->text = realloc(t->text, t->capacity = (t->length + n + 1) * 2);
    memcpy(t->text + t->length, s, n + 1);
    t->length += n;
}

static void list_add(Text *t, const char *name)
{
    if (t->length)
        text_add(t, ";");
    text_add(t, name);
}

/* Copies at most maxChars characters of the answer from offset, then a NUL; returns how many
   characters still follow. */
static int answer(const char *text, char *buffer, int offset, int maxChars)
{
    int length = text ? (int)strlen(text) : 0, n = 0;
    if (offset < 0)
        offset = 0;
    if (offset < length && maxChars > 0)
        n = length - offset < maxChars ? length - offset : maxChars;
    if (n > 0)
        memcpy(buffer, text + offset, n);
    buffer[n] = '\0';
    return offset + n < length ? length - offset - n : 0;
}

static int answer_text(Text *t, char *buffer, int offset, int maxChars)
{
    int rest = answer(t->text, buffer, offset, maxChars);
    free(t->text);
    return rest;
}

static int fail(Instance *in, int *iError, int code, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vsnprintf(in->error, sizeof in->error, format, args);
    va_end(args);
    *iError = code;
    return 0;
}

static Instance *lookup(int id, int *iError)
{
    Instance *in = NULL;
    pthread_mutex_lock(&tableLock);
    if (id >= 0 && id < tableSize)
        in = table[id];
    *iError = in ? SC_OK : SC_BAD_INSTANCE;
    if (!in)
        snprintf(badInstanceError, sizeof badInstanceError, "Invalid result file instance id %d.", id);
    pthread_mutex_unlock(&tableLock);
    return in;
}

static int level_named(Instance *in, const char *name, int *iError)
{
    int l = find_level(&in->file, name);
    if (l < 0)
        fail(in, iError, SC_UNKNOWN_NAME, "Unknown level '%s'.", name ? name : "");
    return l;
}

/* Chartable data, or level data, of that name that has not been deleted, or -1. */
static int data_named(Instance *in, const char *name, int chartable, int *iError)
{
    int d = find_data(&in->file, name);
    if (d < 0 || in->file.data[d].chartable != chartable || in->file.data[d].deleted) {
        fail(in, iError, SC_UNKNOWN_NAME, chartable ? "Unknown chartable data '%s'." : "Unknown level data '%s'.",
             name ? name : "");
        return -1;
    }
    return d;
}

static int chartable_by(Instance *in, int d, int levelPos, int *iError)
{
    if (is_at_or_above(&in->file, levelPos, in->file.data[d].level))
        return 1;
    return fail(in, iError, SC_UNKNOWN_NAME, "Chartable data '%s' cannot be charted by level '%s'.",
                in->file.data[d].name, in->file.levels[levelPos].name);
}

static unsigned end_index(const Level *level)
{
    return level->count ? level->index[level->count - 1] : 0;
}

static int in_range(Instance *in, int levelPos, unsigned start, unsigned end, int *iError)
{
    const Level *level = &in->file.levels[levelPos];
    if (end > end_index(level))
        return fail(in, iError, SC_BAD_INDEX, "Index %u is outside level '%s', whose last index is %u.", end,
                    level->name, end_index(level));
    if (start > end)
        return fail(in, iError, SC_BAD_INDEX, "Start index %u is past end index %u.", start, end);
    return 1;
}

static void clear_chart(Instance *in, int capacity)
{
    in->chartValues = realloc(in->chartValues, (capacity ? capacity : 1) * sizeof *in->chartValues);
    in->chartIndices = realloc(in->chartIndices, (capacity ? capacity : 1) * sizeof *in->chartIndices);
    in->chartCount = 0;
}

static void add_point(Instance *in, unsigned index, double value)
{
    if (isnan(value))
        return;
    in->chartIndices[in->chartCount] = index;
    in->chartValues[in->chartCount++] = value;
}

/* ---- the exported functions ---- */

void OpenWrapper(void)
{
}

int OpenResultFile(const char *scResultFileName, int *iError)
{
    Instance *in = calloc(1, sizeof *in);
    int id = 0;
    in->path = strdup(scResultFileName ? scResultFileName : "");
    *iError = parse(in->path, &in->file, in->error, sizeof in->error);
    pthread_mutex_lock(&tableLock);
    while (id < tableSize && table[id])
        id++;
    if (id == tableSize) {
        table = realloc(table, (tableSize + 1) * sizeof *table);
        tableSize++;
    }
    table[id] = in;
    pthread_mutex_unlock(&tableLock);
    return id;
}

void CloseResultFile(int instanceId, int *iError)
{
    Instance *in = lookup(instanceId, iError);
    if (!in)
        return;
    pthread_mutex_lock(&tableLock);
    table[instanceId] = NULL;
    pthread_mutex_unlock(&tableLock);
    free_content(&in->file);
    free(in->path);
    free(in->chartValues);
    free(in->chartIndices);
    free(in);
}

void CloseWrapper(void)
{
    int iError;
    for (int id = 0; id < tableSize; id++)
        if (table[id])
            CloseResultFile(id, &iError);
}

int GetChartableDataNames(int instanceId, char *chartableDataNames, int offset, int maxChars, int *iError)
{
    Instance *in = lookup(instanceId, iError);
    Text names = {0};
    for (int d = 0; in && d < in->file.dataCount; d++)
        if (in->file.data[d].chartable && !in->file.data[d].deleted)
            list_add(&names, in->file.data[d].name);
    return answer_text(&names, chartableDataNames, offset, maxChars);
}

int GetLevelNamesByChartableData(int instanceId, char *levelNames, int offset, int maxChars,
                                 const char *chartableDataName, int *iError)
{
    Instance *in = lookup(instanceId, iError);
    Text names = {0};
    int d = in ? data_named(in, chartableDataName, 1, iError) : -1;
    for (int l = d >= 0 ? in->file.data[d].level : -1; l >= 0; l = in->file.levels[l].parent)
        list_add(&names, in->file.levels[l].name);
    return answer_text(&names, levelNames, offset, maxChars);
}

int GetLevelDataNamesByLevel(int instanceId, char *levelDataNames, int offset, int maxChars, const char *level,
                             int *iError)
{
    Instance *in = lookup(instanceId, iError);
    Text names = {0};
    int l = in ? level_named(in, level, iError) : -1;
    for (int d = 0; l >= 0 && d < in->file.dataCount; d++)
        if (!in->file.data[d].chartable && in->file.data[d].level == l)
            list_add(&names, in->file.data[d].name);
    return answer_text(&names, levelDataNames, offset, maxChars);
}

int GetParentLevelName(int instanceId, char *levelName, int offset, int maxChars, const char *level, int *iError)
{
    Instance *in = lookup(instanceId, iError);
    int l = in ? level_named(in, level, iError) : -1;
    if (l < 0)
        return answer(NULL, levelName, offset, maxChars);
    int parent = in->file.levels[l].parent;
    return answer(parent < 0 ? "NULL" : in->file.levels[parent].name, levelName, offset, maxChars);
}

int GetChildLevelNames(int instanceId, char *levelNames, int offset, int maxChars, const char *level, int *iError)
{
    Instance *in = lookup(instanceId, iError);
    Text names = {0};
    int l = in ? level_named(in, level, iError) : -1;
    for (int child = 0; l >= 0 && child < in->file.levelCount; child++)
        if (in->file.levels[child].parent == l)
            list_add(&names, in->file.levels[child].name);
    return answer_text(&names, levelNames, offset, maxChars);
}

unsigned GetEndIndexByLevel(int instanceId, const char *levelName, int *iError)
{
    Instance *in = lookup(instanceId, iError);
    int l = in ? level_named(in, levelName, iError) : -1;
    return l < 0 ? 0 : end_index(&in->file.levels[l]);
}

unsigned SetChartInfo(int instanceId, const char *chartableDataName, const char *levelName, unsigned startIndex,
                      unsigned endIndex, int *iError)
{
    Instance *in = lookup(instanceId, iError);
    int d, l;
    if (!in || (d = data_named(in, chartableDataName, 1, iError)) < 0 || (l = level_named(in, levelName, iError)) < 0
        || !chartable_by(in, d, l, iError) || !in_range(in, l, startIndex, endIndex, iError))
        return 0;
    const Level *level = &in->file.levels[l];
    clear_chart(in, level->count);
    for (int e = 0; e < level->count; e++)
        if (level->index[e] >= startIndex && level->index[e] <= endIndex)
            add_point(in, level->index[e], value_at(&in->file, &in->file.data[d], l, e));
    return in->chartCount;
}

unsigned SetChartInfoForRefinement(int instanceId, const char *chartableDataName, const char *baseLevelName,
                                   unsigned baseLevelIndex, const char *refinementLevel, int *iError)
{
    Instance *in = lookup(instanceId, iError);
    int d, b, r, baseEntry;
    if (!in || (d = data_named(in, chartableDataName, 1, iError)) < 0
        || (b = level_named(in, baseLevelName, iError)) < 0 || (r = level_named(in, refinementLevel, iError)) < 0
        || !chartable_by(in, d, r, iError))
        return 0;
    if (b == r || !is_at_or_above(&in->file, b, r))
        return fail(in, iError, SC_UNKNOWN_NAME, "Level '%s' is not above level '%s'.", baseLevelName, refinementLevel);
    if ((baseEntry = find_entry(&in->file.levels[b], baseLevelIndex)) < 0)
        return fail(in, iError, SC_BAD_INDEX, "Index %u is outside level '%s'.", baseLevelIndex, baseLevelName);
    const Level *level = &in->file.levels[r];
    clear_chart(in, level->count);
    for (int e = 0; e < level->count; e++)
        if (ancestor_entry(&in->file, r, e, b) == baseEntry)
            add_point(in, level->index[e], value_at(&in->file, &in->file.data[d], r, e));
    return in->chartCount;
}

unsigned GetChartableData(int instanceId, double *dataArray, int *iError)
{
    Instance *in = lookup(instanceId, iError);
    if (!in)
        return 0;
    memcpy(dataArray, in->chartValues, in->chartCount * sizeof *dataArray);
    return in->chartCount;
}

unsigned GetLevelIndices(int instanceId, unsigned *dataArray, int *iError)
{
    Instance *in = lookup(instanceId, iError);
    if (!in)
        return 0;
    memcpy(dataArray, in->chartIndices, in->chartCount * sizeof *dataArray);
    return in->chartCount;
}

unsigned GetLevelData(int instanceId, const char *levelData, const char *levelName, double *dataArray,
                      unsigned startIndex, unsigned endIndex, int *iError)
{
    Instance *in = lookup(instanceId, iError);
    int d, l;
    unsigned count = 0;
    if (!in || (d = data_named(in, levelData, 0, iError)) < 0 || (l = level_named(in, levelName, iError)) < 0)
        return 0;
    if (in->file.data[d].level != l)
        return fail(in, iError, SC_UNKNOWN_NAME, "Level data '%s' is not recorded at level '%s'.", levelData, levelName);
    if (!in_range(in, l, startIndex, endIndex, iError))
        return 0;
    const Level *level = &in->file.levels[l];
    for (int e = 0; e < level->count; e++)
        if (level->index[e] >= startIndex && level->index[e] <= endIndex && !isnan(in->file.data[d].values[e]))
            dataArray[count++] = in->file.data[d].values[e];
    return count;
}

int GetMode(int instanceId, int *iError)
{
    Instance *in = lookup(instanceId, iError);
    return in ? in->file.mode : 0;
}

int Refresh(int instanceId, int *iError)
{
    Instance *in = lookup(instanceId, iError);
    Content fresh;
    if (!in || (*iError = parse(in->path, &fresh, in->error, sizeof in->error)) != SC_OK)
        return 0;
    for (int d = 0; d < fresh.dataCount; d++) {
        int old = find_data(&in->file, fresh.data[d].name);
        fresh.data[d].deleted = old >= 0 && in->file.data[old].deleted;
    }
    int added = entry_total(&fresh) - entry_total(&in->file);
    free_content(&in->file);
    in->file = fresh;
    return added;
}

int GetLastErrorDescription(int instanceId, char *errorDescription, int offset, int maxChars)
{
    pthread_mutex_lock(&tableLock);
    Instance *in = instanceId >= 0 && instanceId < tableSize ? table[instanceId] : NULL;
    int rest = answer(in ? in->error : badInstanceError, errorDescription, offset, maxChars);
    pthread_mutex_unlock(&tableLock);
    return rest;
}

int GetResultStep(int instanceId, int *iError)
{
    Instance *in = lookup(instanceId, iError);
    return in ? in->file.step : 0;
}

double GetResultTime(int instanceId, int *iError)
{
    Instance *in = lookup(instanceId, iError);
    return in ? in->file.time : 0;
}

void DeleteChartableData(int instanceId, const char *chartableDataName, int *iError)
{
    Instance *in = lookup(instanceId, iError);
    int d = in ? data_named(in, chartableDataName, 1, iError) : -1;
    if (d >= 0)
        in->file.data[d].deleted = 1;
}
