using System;
using System.Text;

namespace ZalriNia.Utilities
{
    /// <summary>
    /// Holds no fields, so each call parses its input from scratch.
    /// </summary>
    public class EmailAddressHelpers
    {
        /// <summary>
        /// This is copied from the GmodModule implementation with slight changes to say it does not and should not touch
        /// Smtp properties of MailMessage.
        /// 
        /// 
        /// The comment below is copied from GmodModule.
        /// 
        /// Reads email address string till it finds the first invalid character and returns the string it read until that
        /// point.
        /// 
        /// Why do we need this instead of using MailAddress class directly?
        /// because the email address may contain garbage which we need to filter out. using MailAddress
        /// this garbage must be discarded manually by code, e.g. first checking if the email address maybe contains garbage
        /// before using MailAddress class, or try using MailAddress and catch exception and remove to calling code.
        /// 
        /// The first approach is error prone specially users may put missing ">" or ")" etc. or place them not in proper
        /// order causing us to detect garbage poorly because we don't have a perfect regex to check if an email address is valid at start.
        /// 
        /// The 2nd approach may be bad performancewise, where we have to strip and try to call MailAddress multiple times until
        /// no exceptions are thrown.
        /// 
        /// Although this may be a bit unfamiliar to read but it resutls in better performance since we parse each letter only once.
        /// Considering we may be calling this method many times and each filter rule will call this, it may give a significant
        /// performance gain if we did it this way.
        /// 
        /// </summary>
        /// <param name="fullRecipient"></param>
        /// <returns></returns>
        private string ExtractEmailAddressImpl(string fullRecipient)
        {
            StringBuilder sb = new StringBuilder();
            // Starts as a space so the dot checks never match on the first character; a leading
            // dot is caught by the index test instead.
            char previousCharacter = ' ';
            int index = 0;
            bool isInvalid = false;

            // flag if we encountered a ">" and is waiting to check for trailing whitespace.
            bool hasCloseAngleBracket = false;

            EmailExtractionState emailExtractionState = EmailExtractionState.PossibleEmailAddress;
            // A closing quote returns to this state, so quotes work both before and inside angle
            // brackets.
            EmailExtractionState previousEmailExtractionState = EmailExtractionState.PossibleEmailAddress;

            bool hasEncounteredUnquotedDots = false;
            bool hasSpaces = false;
            bool hasDomain = false;

            // we already validate dots are dissallowed and other symbols, so we have a limited set of characters
            string specialCharacters = "!#$%&'*+-/=?^_`{|}~.";

            while (index < fullRecipient.Length && !hasCloseAngleBracket && !isInvalid)
            {
                var c = fullRecipient[index];

                switch (c)
                {
                    case '\"':
                        if (emailExtractionState == EmailExtractionState.QuotedString)
                        {
                            // signal the end quote is found
                            emailExtractionState = previousEmailExtractionState;
                        }
                        else
                        {
                            // hasDomain is only set outside quotes, so a quote anywhere after an
                            // unquoted '@' fails.
                            if (hasDomain)
                            {
                                // disallow quote after @
                                isInvalid = true;
                            }
                            else
                            {
                                // signal the start quote is found
                                previousEmailExtractionState = emailExtractionState;
                                emailExtractionState = EmailExtractionState.QuotedString;
                            }
                        }

                        // Quote characters stay in the result, so "\"a b\"@example.com" is
                        // returned unchanged.
                        sb.Append(c);

                        break;
                    case '<':
                        switch (emailExtractionState)
                        {
                            case EmailExtractionState.PossibleEmailAddress:
                                // Everything before the '<' was a display name; dropping it and
                                // resetting hasSpaces and hasDomain lets a name containing spaces
                                // or its own '@' pass.
                                sb.Clear();
                                hasSpaces = false;
                                hasDomain = false;
                                emailExtractionState = EmailExtractionState.EmailAddress;
                                break;
                            case EmailExtractionState.EmailAddress:
                                // A second '<' outside quotes fails the whole input.
                                isInvalid = true;
                                break;
                            case EmailExtractionState.QuotedString:
                                sb.Append(c);
                                break;
                        }

                        break;
                    case '>':
                        switch (emailExtractionState)
                        {
                            case EmailExtractionState.PossibleEmailAddress:
                                // A '>' with no opening '<' fails the whole input.
                                isInvalid = true;
                                break;
                            case EmailExtractionState.EmailAddress:
                                isInvalid = false;
                                hasCloseAngleBracket = true;
                                break;
                            case EmailExtractionState.QuotedString:
                                sb.Append(c);
                                break;
                        }

                        break;
                    case '@':
                        // An '@' inside quotes is kept as text and does not count as the domain
                        // separator.
                        if (emailExtractionState == EmailExtractionState.PossibleEmailAddress ||
                            emailExtractionState == EmailExtractionState.EmailAddress)
                        {
                            if (hasDomain)
                            {
                                // disallow multiple @
                                isInvalid = true;
                            }
                            else
                            {
                                hasDomain = true;
                            }
                        }

                        sb.Append(c);

                        break;
                    case '.':
                        // check previous character and index if it has multiple dots in a row
                        var isDot = previousCharacter == '.' && emailExtractionState != EmailExtractionState.QuotedString;
                        var isAfterAt = previousCharacter == '@' && emailExtractionState != EmailExtractionState.QuotedString;
                        // Tested against the whole input in every state, so a dot as the very
                        // first or last character fails even inside quotes.
                        var isFirstOrLast = index == 0 || index == fullRecipient.Length - 1;

                        // Doubled dots and a dot right after '@' are rejected only outside quotes.
                        if (isDot || isAfterAt || isFirstOrLast)
                        {
                            isInvalid = true;
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                    case ' ':
                        switch (emailExtractionState)
                        {
                            case EmailExtractionState.QuotedString:
                                sb.Append(c);
                                break;
                            case EmailExtractionState.PossibleEmailAddress:
                                // Spaces are allowed here only as part of a display name;
                                // hasSpaces fails the final check unless a later '<' clears it.
                                sb.Append(c);
                                hasSpaces = true;
                                break;
                            case EmailExtractionState.EmailAddress:
                                isInvalid = true;
                                break;
                        }

                        break;

                    default:
                        switch (emailExtractionState)
                        {
                            case EmailExtractionState.PossibleEmailAddress:
                            case EmailExtractionState.EmailAddress:
                                // accepted characters
                                if ((c >= 'a' && c <= 'z') ||
                                    (c >= 'A' && c <= 'Z') ||
                                    (c >= '0' && c <= '9'))
                                {
                                    sb.Append(c);

                                    if (hasEncounteredUnquotedDots)
                                    {
                                        hasEncounteredUnquotedDots = !hasEncounteredUnquotedDots;
                                    }
                                }
                                else if (specialCharacters.IndexOf(c) != -1)
                                {
                                    sb.Append(c);

                                    if (c == '.')
                                    {
                                        if (hasEncounteredUnquotedDots)
                                        {
                                            // cannot use two consecutive dots
                                            isInvalid = true;
                                        }
                                        else
                                        {
                                            hasEncounteredUnquotedDots = true;
                                        }
                                    }
                                    else if (hasEncounteredUnquotedDots)
                                    {
                                        // check if we have an open dot that is not finished
                                        hasEncounteredUnquotedDots = !hasEncounteredUnquotedDots;
                                    }
                                }
                                else if (emailExtractionState == EmailExtractionState.PossibleEmailAddress)
                                {
                                    // may be part of a display name; only accepted if a bracketed address follows
                                    sb.Append(c);
                                    // Any other character, such as a comma or a non-ASCII letter,
                                    // marks the text as a display name, just as a space does.
                                    hasSpaces = true;
                                }
                                else
                                {
                                    // Inside brackets only ASCII letters, digits and the
                                    // characters in specialCharacters are accepted.
                                    isInvalid = true;
                                }

                                break;
                            case EmailExtractionState.QuotedString:
                                sb.Append(c);
                                break;
                        }

                        break;
                }

                previousCharacter = c;
                index++;
            }

            if (isInvalid || hasSpaces || !hasDomain || emailExtractionState == EmailExtractionState.QuotedString)
                throw new InvalidOperationException("Email Address is not valid");

            return sb.ToString();
        }

        /// <summary>
        /// Throws InvalidOperationException when parsing fails; a null argument throws
        /// NullReferenceException when its length is read.
        /// </summary>
        public string ExtractEmailAddress(string fullRecipient)
        {
            return ExtractEmailAddressImpl(fullRecipient);
        }

        public bool TryExtractEmailAddress(string fullRecipient, out string emailAddress)
        {
            // Null and empty input return false without parsing.
            if (string.IsNullOrEmpty(fullRecipient))
            {
                emailAddress = string.Empty;
                return false;
            }

            // Every exception from the parser maps to false with an empty emailAddress.
            try
            {
                emailAddress = ExtractEmailAddressImpl(fullRecipient);
                return true;
            }
            catch
            {
                emailAddress = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Defines the current status of the parser. this makes the code slightly easier to read
        /// </summary>
        private enum EmailExtractionState
        {
            /// <summary>
            /// No '&lt;' seen yet; the text may be a bare address or a display name.
            /// </summary>
            PossibleEmailAddress,
            /// <summary>
            /// Inside '&lt;'; spaces, unlisted characters and another '&lt;' are invalid.
            /// </summary>
            EmailAddress,
            /// <summary>
            /// Between double quotes; every character is kept as it is.
            /// </summary>
            QuotedString
        }
    }
}
