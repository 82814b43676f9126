/*
 * Stand-in for the key module's native driver (not the device, nor its maker's driver): a plain
 * replacement so that KeyControl runs on a machine without the instrument. The build compiles it
 * under the file name that the DllImport in src/KeyModuleWrapper.cs names.
 * It exports the nine functions that KeyModuleWrapper imports. The device is played through
 * standard input: one report a line, "key action param", numbered as KeyDefs (src/KeyCode.cs).
 */
#include <pthread.h>
#include <stdio.h>
#include <string.h>

#define KEY_DEVICE          1
#define KEY_ROTATE          2
#define KEY_BUTTON          3
#define KEY_DEVICE_OPENED   1
#define BUTTONS             10
#define LEDS                5

typedef void (*KeyModuleCallBack)(unsigned int key, unsigned int action, unsigned int param);

static pthread_mutex_t  lock = PTHREAD_MUTEX_INITIALIZER;
static KeyModuleCallBack callBack;
static int              opened, reading, rotateEnabled;
static int              buttonEnabled[BUTTONS + 1], ledOn[LEDS + 1], ledCache[LEDS + 1];
static unsigned int     deviceStatus;

/* Passes each report read from standard input to the callback while the module is open. */
static void *ReadReports(void *unused)
{
    char            line[128];
    unsigned int    key, action, param;

    while (fgets(line, sizeof line, stdin) != NULL)
    {
        if (sscanf(line, "%u %u %u", &key, &action, &param) != 3)
            continue;
        pthread_mutex_lock(&lock);
        if (opened)
        {
            if (key == KEY_DEVICE)
                deviceStatus = param;
            if (callBack != NULL
                && !(key == KEY_BUTTON && param >= 1 && param <= BUTTONS && !buttonEnabled[param])
                && !(key == KEY_ROTATE && !rotateEnabled))
                callBack(key, action, param);
        }
        pthread_mutex_unlock(&lock);
    }
    return NULL;
}

int InitKeyModule(void)
{
    pthread_t   reader;
    int         i;

    pthread_mutex_lock(&lock);
    opened = 1;
    deviceStatus = KEY_DEVICE_OPENED;
    rotateEnabled = 1;
    for (i = 1; i <= BUTTONS; i++)
        buttonEnabled[i] = 1;
    /* One reader for the process: a second one would split the lines of the same input. */
    if (!reading && pthread_create(&reader, NULL, ReadReports, NULL) == 0)
    {
        reading = 1;
        pthread_detach(reader);
    }
    pthread_mutex_unlock(&lock);
    return 1;
}

int TermKeyModule(void)
{
    pthread_mutex_lock(&lock);
    opened = 0;
    pthread_mutex_unlock(&lock);
    return 1;
}

int RegisterCallBack(KeyModuleCallBack newCallBack)
{
    pthread_mutex_lock(&lock);
    callBack = newCallBack;
    pthread_mutex_unlock(&lock);
    return 1;
}

unsigned int GetDeviceStatus(void)
{
    return deviceStatus;
}

int RefreshLEDState(void)
{
    memcpy(ledCache, ledOn, sizeof ledCache);
    return 1;
}

int GetLEDState(unsigned int led)
{
    return led >= 1 && led <= LEDS && ledCache[led];
}

int EnableButton(unsigned int button, int enable)
{
    if (button < 1 || button > BUTTONS)
        return 0;
    buttonEnabled[button] = enable;
    return 1;
}

int EnableRotate(int enable)
{
    rotateEnabled = enable;
    return 1;
}

int SetLEDOn(unsigned int led, int on)
{
    if (led < 1 || led > LEDS)
        return 0;
    ledOn[led] = on;
    return 1;
}
