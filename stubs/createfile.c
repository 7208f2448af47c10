/*
 * Stand-in for Kernel32's CreateFile under Mono on Linux, which has no Kernel32.dll.
 * GpsDevice.Connect opens the GPS receiver's serial port with CreateFile("\\.\COM1", ...) and
 * wraps the handle in a FileStream; MapApplication.exe.config maps that call to this library.
 *
 * The "\\.\" prefix is stripped and the rest is opened as a path, relative to the working folder
 * (bin/), so port COM1 is bin/COM1: link it to the real serial device. Mono only reads through
 * handles that it opened itself, so the file is opened with System.IO.File.Open through Mono's
 * embedding API and that stream's Handle is returned. The stream is kept alive and its finaliser
 * suppressed, so the handle stays open until the caller's FileStream closes it. On failure -1 is
 * returned, which the caller's FileStream rejects.
 */
#include <string.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/class.h>
#include <mono/metadata/object.h>

void *CreateFile(const char *filename, int access, int share, int security, int mode, int flags, void *template)
{
	MonoImage *corlib = mono_get_corlib();
	MonoMethod *open = mono_class_get_method_from_name(mono_class_from_name(corlib, "System.IO", "File"), "Open", 4);
	MonoMethod *suppressFinalize = mono_class_get_method_from_name(mono_class_from_name(corlib, "System", "GC"), "SuppressFinalize", 1);
	MonoObject *exception = NULL;
	MonoObject *stream;
	MonoObject *handle;
	void *args[4];

	if (strncmp(filename, "\\\\.\\", 4) == 0) {
		filename += 4;
	}

	/* FileMode, FileAccess and FileShare come as the caller's enum values */
	args[0] = mono_string_new(mono_domain_get(), filename);
	args[1] = &mode;
	args[2] = &access;
	args[3] = &share;
	stream = mono_runtime_invoke(open, NULL, args, &exception);
	if (exception != NULL || stream == NULL) {
		return (void *)-1;
	}

	mono_gchandle_new(stream, 0);
	args[0] = stream;
	mono_runtime_invoke(suppressFinalize, NULL, args, NULL);

	handle = mono_property_get_value(mono_class_get_property_from_name(mono_object_get_class(stream), "Handle"), stream, NULL, &exception);
	if (exception != NULL || handle == NULL) {
		return (void *)-1;
	}
	return *(void **)mono_object_unbox(handle);
}
