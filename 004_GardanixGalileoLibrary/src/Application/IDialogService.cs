/*
 * Abstracts user dialogs: plain prompts, yes/no questions, password entry, and typed input limited
 * to IConvertible types.
 */
using System;

namespace Gardanix.Galileo.Library.Application
{
    public interface IDialogService
    {
        void ShowPrompt(string message);
        T ReadUserInput<T>(string message) where T : IConvertible;
        bool ShowPromptQuestion(string message);
        string ShowPasswordPrompt(string message);
    }
}
